/*
 * Drives the in-game overlay: the chat panel and input, the inventory, game, debug and player
 * menus toggled by keys, and the save-and-quit and return-to-menu buttons. Chat text lives in
 * GameManager.gameState.ChatText and is copied into the panel every frame. The "ChatState"
 * PlayerPrefs flag marks the input as open (1) or closed (0), and PlayerController reads it to
 * block singleplayer movement while typing. Each typed line is appended to the chat and, when it
 * matches a slash command, is followed by the command's reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameMenuManager : MonoBehaviour
{
	[Header("UI")]

	[SerializeField]
	private GameObject hotbar;

    [Header("Menu Panels")]

	[SerializeField]
	private GameObject inventoryMenu;

	[SerializeField]
	private GameObject gameMenu;

	[SerializeField]
	private GameObject debugMenu;

	[SerializeField]
	private GameObject playerMenu;

    [Header("Chat Menu")]

	[SerializeField]
	private GameObject chatPanel;

	[SerializeField]
	private GameObject chatInputField;

	[SerializeField]
	private TMP_Text chatPanelText;

	[SerializeField]
	private TMP_InputField chatTMPInputField;

    [Header("Debug Menu")]

	[SerializeField]
	private TMP_Text FPS;

	[SerializeField]
	private TMP_Text playerName;

	[SerializeField]
	private TMP_Text worldSave;

	[SerializeField]
	private TMP_Text serverName;

	[SerializeField]
	private TMP_Text serverAddress;

    [Header("Other")]

	[SerializeField]
	private GameManager gameManager;

	/// <summary>
	/// Smoothed frame time used by GetFPS; starts at zero.
	/// </summary>
	private float deltaTime = 0.0f;

	/// <summary>
	/// Seconds since the chat input was last closed; the panel hides at 3.
	/// </summary>
	private float chatTime = 0;

	void Start()
	{
		//Inactive all menus in the start
		DeactivateAllMenus();

		PrintServerAndWorldDetails();

		InitializeDebugMenu();

		// Resets the chat flag so a 1 left by an earlier session does not block movement.
		PlayerPrefs.SetInt("ChatState", 0);
	}


	void Update()
	{
		chatPanelText.text = GameManager.gameState.ChatText;

		if (Input.GetKeyDown(KeyCode.Return))
		{

			// Return toggles the input: when it is open, the text is submitted and the input
			// closes; otherwise the panel opens and an emptied field is focused.
			if (chatInputField.activeSelf)
			{
				chatInputField.SetActive(false);

				PlayerPrefs.SetInt("ChatState", 0);

				// Only add to chatPanelText if there is text in the input field
				if (chatTMPInputField != null && !string.IsNullOrEmpty(chatTMPInputField.text))
				{
					// Each submitted line ends in a newline so the next one starts on its own
					// line.
					GameManager.gameState.ChatText += $"{chatTMPInputField.text}\n"; // Append newline
					chatPanelText.text = GameManager.gameState.ChatText;  // Update the panel text

					// Command returns null for unknown text, and for /players when not hosting, so
					// nothing extra is appended then. A reply is appended without a trailing
					// newline.
					if(Command(chatTMPInputField.text) != null)
					{
                        GameManager.gameState.ChatText += Command(chatTMPInputField.text);
                    }
				}
			}
			else
			{
				chatPanel.SetActive(true);
				chatInputField.SetActive(true);

                PlayerPrefs.SetInt("ChatState", 1);

                // Clear the input field before activating it again
                chatTMPInputField.text = "";
				chatTMPInputField.ActivateInputField();
			}


		}

		// While typing, the timer is held at zero so the panel stays visible; after the input
		// closes, the timer counts up and hides the panel 3 seconds later.
		if (PlayerPrefs.GetInt("ChatState") == 1)
		{
			chatTime = 0;
		}
		else
		{
			// Update the time
			chatTime += Time.deltaTime;

			// Check if 3 seconds have passed
			if (chatTime >= 3f)
			{
				chatPanel.SetActive(false);
			}
		}

    
        // Toggle states when key is pressed

		//Tab is for inventory
        if (Input.GetKeyDown(KeyCode.Tab))
		{
			inventoryMenu.SetActive(!inventoryMenu.activeSelf);
		}

		//ESC is for game menu
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			gameMenu.SetActive(!gameMenu.activeSelf);
		}

		//F3 is for debug menu
		if (Input.GetKeyDown(KeyCode.F3))
		{
			debugMenu.SetActive(!debugMenu.activeSelf);
		}

        // An empty address means singleplayer, in which the player menu is never shown; otherwise
        // the menu is visible only while F4 is held.
        if (PlayerPrefs.GetString("SelectedServerAddress") != "")
		{
			//F4 is for player menu, singleplayer excludes the player menu because there are no other players
            playerMenu.SetActive(Input.GetKey(KeyCode.F4));
		}

        // Update debug menu info every frame
        if (debugMenu.activeSelf)
		{
			UpdateDebugMenu();
		}
	}

	public void DeactivateAllMenus()
	{
		chatPanel.SetActive(false);
		chatInputField.SetActive(false);

		inventoryMenu.SetActive(false);
		gameMenu.SetActive(false);
		playerMenu.SetActive(false);

		debugMenu.SetActive(false);
	}

	public void SaveAndQuitOnClick()
	{
		// Marks the local player offline before saving so the save records it.
		GameManager.gameState.UpdateOnlineStatus(GetPlayerName(), false);

		gameManager.SaveWorldData();

		SceneManager.LoadScene("MainMenu");
	}

	public void InvalidServerOnClick()
	{
		SceneManager.LoadScene("MainMenu");
	}

	private void InitializeDebugMenu()
	{
		playerName.text = "Player Name: " + GetPlayerName();
		worldSave.text = "World Save: " + PlayerPrefs.GetString("SelectedWorldSave");
		serverName.text = "Server Name: " + PlayerPrefs.GetString("SelectedServerName");
		serverAddress.text = "Server Address: " + PlayerPrefs.GetString("SelectedServerAddress");
	}

	private void UpdateDebugMenu()
	{
		FPS.text = GetFPS() + " fps";
	}

	private double GetFPS()
	{
		// Exponential moving average that weights each new frame by 0.001, so it takes thousands
		// of frames to settle. Starting from zero, a first frame of 0.02 s gives 0.00002 and a
		// reading of 50000 fps.
		deltaTime += (Time.deltaTime - deltaTime) * 0.001f;
		// Rounded to a whole number, then returned as a double.
		return (int)Math.Round(1.0 / deltaTime, 0);
	}

	private string GetPlayerName()
	{
		// Define the configuration file path
		string filePath = Path.Combine(Application.streamingAssetsPath, "AppData/PlayerConfig.json");

		string json = File.ReadAllText(filePath);

		PlayerConfig loadedData = JsonUtility.FromJson<PlayerConfig>(json);

		return loadedData.player_name;
	}

	private string Command(string command)
	{
		switch(command)
		{
			case "/help":
                return "----- List of Commands -----\n/help\n/gamestate\n/chat\n/players";
            case "/gamestate":
				List<PlayerData> playerDataList = GameManager.gameState.playerList;

                string gameState = "----- Game State -----\n";

                foreach (PlayerData data in playerDataList)
				{
					// Example line: "Ann @ x: 1, y: 2, z: 0Online Status: True", with no separator
					// before "Online".
					gameState += $"{data.name} @ {data.GetPosition()}Online Status: {data.online}\n";

                }

                return gameState;
			case "/chat":
				return GameManager.gameState.ChatText;
            case "/players":
				// Only a host has a GameServer; joined clients and singleplayer get null here.
				if (gameManager.GetServer() == null)
				{
					return null;
				}

				// Lists each connected client's remote endpoint on its own line, taken from the
				// copy GetClients returns.
				return string.Join("\n", gameManager.GetServer().GetClients().ConvertAll(client => client.Client.RemoteEndPoint.ToString()));
			default:
				return null;
        }
    }

    private void PrintServerAndWorldDetails()
	{
		Debug.Log("------------------------------------------------------------");
		Debug.Log("Selected Server Name: " + PlayerPrefs.GetString("SelectedServerName"));
		Debug.Log("Selected Server Address: " + PlayerPrefs.GetString("SelectedServerAddress"));
		Debug.Log("Selected World Save: " + PlayerPrefs.GetString("SelectedWorldSave"));
	}
}
