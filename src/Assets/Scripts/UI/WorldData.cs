/*
 * JSON save record for one world: its name, difficulty label and players.
 */
using System;

[Serializable]
public class WorldData
{
    public string world_name;
    public string difficulty;
    public PlayerData[] players;
}
