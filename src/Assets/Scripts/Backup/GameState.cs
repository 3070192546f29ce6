using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Live world state, held in the static GameManager.gameState. ChatText is a property, so
/// JsonUtility, which serialises fields only, never writes it.
/// </summary>
[System.Serializable]
public class GameState
{
    public string WorldName;
    public string Difficulty;

    // Use a list of PlayerData to store player data directly
    public List<PlayerData> playerList = new List<PlayerData>();

    public string ChatText { get; set; }

    // Method to update all player positions based on current GameObjects in the scene
    public void UpdatePlayersPositions(List<GameObject> playersInScene)
    {
        // Loop through each player in the player list
        foreach (PlayerData player in playerList)
        {
            // Offline players keep their saved position.
            if (player.online == true)
            {
                // Find the corresponding player GameObject in the scene
                GameObject playerObject = playersInScene.Find(p => p.name == player.name);

                // If the GameObject is found, update PlayerData's position
                if (playerObject != null)
                {
                    Vector3 currentPos = playerObject.transform.position;
                    player.UpdatePosition(new Position(currentPos.x, currentPos.y, currentPos.z));
                }
            }
        }
    }

    /// <summary>
    /// Sets every entry with that exact name. An unknown name changes nothing.
    /// </summary>
    public void UpdateOnlineStatus(string name, bool isOnline)
    {
        for (int i = 0; i < playerList.Count; i++)
        {
            if (playerList[i].name.Equals(name))
            {
                playerList[i].online = isOnline;
                Debug.Log($"Player {name} is now {(isOnline ? "online" : "offline")}");
            }
        }
    }

    // Access the GameState and print the list of players and their names
    public void PrintPlayerList()
    {
        foreach (var playerData in playerList)
        {
            Debug.Log($"Player Name: {playerData.name}");
        }
    }
}
