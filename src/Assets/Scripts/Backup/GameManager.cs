/*
 * Sets up a play session. Awake loads the chosen world save into the shared static GameState,
 * spawns the local player's object and reads the server address. It then picks singleplayer when
 * there is no address, hosting when the address equals this machine's public IP, and joining
 * otherwise. During play, FixedUpdate copies scene player positions into GameState and writes the
 * save file every 300 seconds of accumulated time. Loading and saving share one JSON path built
 * from the world name, and the player name is read from the config file on each request.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameManager : MonoBehaviour
{
	[Header("Server Fields")]

	[SerializeField]
	private string serverIP;

	[SerializeField]
	private int serverPort;

	[SerializeField]
	private string publicIPServiceURL = "https://ipv4.icanhazip.com";

	[Header("Other")]

	[SerializeField]
	private List<GameObject> PlayerGameObjectList = new List<GameObject>();

	[SerializeField]
	private GameObject invalidServerPanel;

	private List<GameObject> playersInScene = new List<GameObject>();

	private GameServer server;

	private GameClient client;

	/// <summary>
	/// Static so GameMenuManager and GameServer reach the same state without a reference; each
	/// GameManager Awake may replace it.
	/// </summary>
	public static GameState gameState;

	/// <summary>
	/// Seconds accumulated since the last autosave.
	/// </summary>
	private float timer;


	private void Awake()
	{
		if (gameState == null)
		{
			gameState = new GameState();
		}

		// Must run before LoadGameState, which iterates the player list this call installs.
		LoadWorldData();

		LoadGameState();

		GetServerIPAndPort();

        GetPlayerName();

        // Runs after LoadGameState, so objects spawned there are found if they carry the "Player"
        // tag.
        GetAllPlayersInScene();

		// Marks the local player online in the loaded state; nothing changes if no entry has that
		// name.
		gameState.UpdateOnlineStatus(GetPlayerName(), true);

		Debug.Log("Server IP: " + serverIP);
		Debug.Log("Public IP: " + FetchPublicIP());

		// The address is empty when GetServerIPAndPort found nothing in PlayerPrefs.
		if (string.IsNullOrEmpty(serverIP))
		{
			Debug.Log("Starting Singleplayer");
			return;
		}

        Debug.Log("Starting Multiplayer");

        client = new GameClient();

		// Hosting is chosen only when the configured address matches the text returned by the
		// public IP service. If that request fails, FetchPublicIP returns null and the join path
		// is taken.
		if (serverIP == FetchPublicIP())
		{
			server = new GameServer();

			server.StartServer(serverIP, serverPort);
		}
		else
		{
			client.ConnectToServer(serverIP, serverPort);

			// The error panel shows only when the connection attempt failed.
			invalidServerPanel.SetActive(!client.IsConnected);
		}
    }

	private void FixedUpdate()
	{
		gameState.UpdatePlayersPositions(playersInScene);

		// In FixedUpdate Unity reports the fixed step here; with a step of 0.02 s, 15000 steps
		// reach 300 and trigger a save.
		timer += Time.deltaTime;

		if (timer >= 300)
		{
			SaveWorldData();
			timer = 0;
		}
	}

	private void OnDestroy()
	{
		// Null-conditional because server exists only when this instance hosts.
		server?.StopServer();
	}

	public void LoadWorldData()
	{
        string worldName = PlayerPrefs.GetString("SelectedWorldSave");

        // Check if the world name is provided
        if (string.IsNullOrEmpty(worldName))
        {
            // With no world selected the state has no players and an empty WorldName, so
            // SaveWorldData will refuse to write.
            gameState = new GameState();
            return;
        }

		Debug.Log("------ Loading World Save: " + worldName + " -----");

        // Load data from the specific world save file
        string filePath = Path.Combine(Application.streamingAssetsPath, "AppData/WorldSaves", worldName + ".json");
        if (File.Exists(filePath))
        {
            string json = File.ReadAllText(filePath);
            // JsonUtility maps the keys world_name, difficulty and players onto GameStateData
            // fields by name.
            GameStateData loadedGameState = JsonUtility.FromJson<GameStateData>(json);

            if (loadedGameState != null)
            {
                // Assign the loaded data to the GameState instance
                gameState = new GameState
                {
                    WorldName = loadedGameState.world_name,
                    Difficulty = loadedGameState.difficulty,
                    playerList = loadedGameState.players
                };

                Debug.Log($"GameState Loaded: {gameState.WorldName}");
                Debug.Log($"Player List Count: {gameState.playerList.Count}");
            }
            else
            {
                Debug.LogError("Failed to deserialize JSON into GameStateData");
            }
        }
        else
        {
            Debug.LogError($"World save not found at: {filePath}");
        }
    }

	private void LoadGameState()
	{
		if (gameState == null)
        {
            Debug.LogError("GameState is null. Load world data first.");
            return;
        }

        // Iterate through the player list in GameState
        foreach (PlayerData playerData in gameState.playerList)
        {
            
            Debug.Log("PlayerData Name: " + playerData.name);
            Debug.Log("PlayerName: " + GetPlayerName());

            // Only the entry matching the configured name gets an object; other saved players
            // remain data only.
            if (playerData.name.Equals(GetPlayerName()))
            {
                playerData.online = true;

                // Instantiate the player in the game world at the saved position
                Vector3 position = new Vector3(playerData.position.x, playerData.position.y, playerData.position.z);
                // Loads Resources/Prefabs/Player. The object is renamed to the player name so
                // GameState.UpdatePlayersPositions can match it.
                GameObject playerObject = Instantiate(Resources.Load<GameObject>("Prefabs/Player"), position, Quaternion.identity);

                playerObject.name = playerData.name;
                
                playerObject.GetComponent<PlayerController>().SetPlayerName(playerObject.name);

                PlayerGameObjectList.Add(playerObject);
            }

        }

        Debug.Log("Players instantiated based on GameState.");
    }

    public void SaveWorldData()
    {
        // An empty WorldName, as set up by LoadWorldData when no world is selected, makes this
        // method only log an error.
        string worldName = gameState.WorldName;

        // Ensure the world name is provided
        if (string.IsNullOrEmpty(worldName))
        {
            Debug.LogError("World name is empty. Unable to save world data.");
            return;
        }

        // Create the JSON data structure
        GameStateData gameStateData = new GameStateData
        {
            world_name = gameState.WorldName,
            difficulty = gameState.Difficulty,
            players = gameState.playerList
        };

        // Save the data to the specified world save file
        string filePath = Path.Combine(Application.streamingAssetsPath, "AppData/WorldSaves", worldName + ".json");

        try
        {
            string json = JsonUtility.ToJson(gameStateData, prettyPrint: true);  // Prettify for readability
            File.WriteAllText(filePath, json);
            Debug.Log($"World data saved to: {filePath}");
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"Error saving world data: {ex.Message}");
        }
    }

	private string FetchPublicIP()
	{
		string publicIP = null;

		try
		{
			using (WebClient client = new WebClient())
			{
                // Trim removes surrounding whitespace such as a trailing newline, so the text can
                // compare equal to serverIP.
                publicIP = client.DownloadString(publicIPServiceURL).Trim();
            }
		}
		catch (System.Exception ex)
		{
			Debug.LogError($"Error retrieving public IP: {ex.Message}");
		}

		return publicIP;
	}

	private void GetServerIPAndPort()
	{
		// Retrieve the server address from PlayerPrefs
		string serverAddress = PlayerPrefs.GetString("SelectedServerAddress");
		if (string.IsNullOrEmpty(serverAddress) == false)
		{
			// Expects "host:port"; for example "host:7777" gives serverIP "host" and serverPort
			// 7777. Any other count of ':'-separated parts, such as an IPv6 address, is rejected
			// and leaves both fields unchanged.
			string[] parts = serverAddress.Split(':');
			if (parts.Length == 2)
			{
				serverIP = parts[0];
				// On a bad port TryParse sets serverPort to 0, while serverIP keeps the host part.
				if (int.TryParse(parts[1], out serverPort))
				{
					Debug.Log($"Server IP: {serverIP}");
					Debug.Log($"Server Port: {serverPort}");
				}
				else
				{
					Debug.LogError($"Invalid port format: {parts[1]}");
				}
			}
			else
			{
				Debug.LogError($"Invalid server address format: {serverAddress}");
			}
		}
		else
		{
			Debug.LogError("Server address not found in PlayerPrefs.");
		}
	}

	private void GetAllPlayersInScene()
	{
		// Captures only the tagged objects present at this moment; objects spawned later are not
		// added.
		playersInScene.AddRange(GameObject.FindGameObjectsWithTag("Player"));
	}

	private string GetPlayerName()
	{
		// Define the configuration file path
		string filePath = Path.Combine(Application.streamingAssetsPath, "AppData/PlayerConfig.json");

		// ReadAllText throws if the config file is missing, and the exception leaves this method.
		string json = File.ReadAllText(filePath);

		PlayerConfig loadedData = JsonUtility.FromJson<PlayerConfig>(json);

		return loadedData.player_name;
	}

	public GameServer GetServer()
	{
		return server;
	}
}
