/*
 * Serializable types that JsonUtility reads and writes for world saves. GameStateData's snake_case
 * fields match the save file's keys. Each PlayerData holds a name, a Position and an online flag.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class PlayerData
{
    public string name;
    public Position position;
    public bool online;

    // Constructor for convenience
    public PlayerData(string name, Position position)
    {
        this.name = name;
        this.position = position;
        // New players start offline until GameState.UpdateOnlineStatus marks them.
        online = false;
    }

    // Update player position
    public void UpdatePosition(Position newPosition)
    {
        position = newPosition;
    }

    public string GetPosition()
    {
        // Example: x 1, y 2.5, z 0 gives "x: 1, y: 2.5, z: 0".
        return $"x: {position.x}, y: {position.y}, z: {position.z}";
    }
}

[System.Serializable]
public class Position
{
    public float x, y, z;

    public Position(float x = 0, float y = 0, float z = 0)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }
}

[System.Serializable]
public class GameStateData
{
    public string world_name;
    public string difficulty;
    public List<PlayerData> players;
}
