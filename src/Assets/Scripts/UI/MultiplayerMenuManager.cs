/*
 * Drives the multiplayer menu: it lists saved servers from AppData/ServerList.json in streaming
 * assets, adds entries to that file and deletes them, and switches between the multiplayer,
 * edit-server and select-world panels. The current selection lives in PlayerPrefs under
 * SelectedServerName and SelectedServerAddress. Each ServerItem writes it when clicked, and this
 * class clears it on start, add and delete. Update reads the name every frame to enable or disable
 * the action buttons. Every change to the file is followed by PopulateContent, which rereads the
 * file and rebuilds the scrolled list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using System.Linq;

public class MultiplayerMenuManager : MonoBehaviour
{
    public static MultiplayerMenuManager instance;

    [Header("Menu Panels")]
    [SerializeField] private GameObject selectWorldMenu;
    [SerializeField] private GameObject multiplayerMenu;
    [SerializeField] private GameObject editServerMenu;
    [SerializeField] private GameObject duplicatePanel;
    [SerializeField] private GameObject loadingPanel;
    [SerializeField] private GameObject content;

    [Header("Buttons")]
    [SerializeField] private Button joinServerButton;
    [SerializeField] private Button editButton;
    [SerializeField] private Button deleteButton;
    [SerializeField] private Button hostButton;

    [Header("Input Fields")]
    [SerializeField] private TMP_InputField serverNameInputField;
    [SerializeField] private TMP_InputField serverAddressInputField;

    [Header("Other")]
    [SerializeField] private GameObject serverItemPrefab;
    [SerializeField] private Server selectedServer;
    /// <summary>
    /// Copy of the file's server_list, replaced on each successful load and kept as is when the
    /// file is missing.
    /// </summary>
    private List<Server> serverList = new List<Server>();

    private void Start()
    {
        // The first manager to start becomes the instance; a later one destroys its own
        // GameObject.
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            Destroy(gameObject);
        }

        SwitchToMenu(multiplayerMenu);
        // False enables the buttons, but the next Update disables them because the selection is
        // cleared just below.
        ToggleButtons(false);
        PlayerPrefs.SetString("SelectedServerName", "");
        PlayerPrefs.Save();
        PlayerPrefs.SetString("SelectedServerAddress", "");
        PlayerPrefs.Save();
        PopulateContent();
        Debug.Log("Selected Server Name: " + PlayerPrefs.GetString("SelectedServerName"));
        Debug.Log("Selected Server Address: " + PlayerPrefs.GetString("SelectedServerAddress"));
    }

    private void Update()
    {
        if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == null)
        {
            ToggleButtons(true);
        }

        // The button state each frame comes from this call: all four buttons are off while the
        // selected name is empty and on once a ServerItem has stored one.
        ToggleButtons(PlayerPrefs.GetString("SelectedServerName").Equals(""));

        PlayerPrefs.Save();
    }

    /// <summary>
    /// Only the three main panels are hidden; the duplicate and loading panels keep their state.
    /// </summary>
    public void SwitchToMenu(GameObject menu)
    {
        selectWorldMenu.SetActive(false);
        multiplayerMenu.SetActive(false);
        editServerMenu.SetActive(false);

        menu.SetActive(true);
    }

    public void OpenMultiplayerMenuOnClick()
    {
        SwitchToMenu(multiplayerMenu);
        ClearInputFields();
    }

    public void OpenEditServerMenuOnClick()
    {
        SwitchToMenu(editServerMenu);
    }

    public void OpenAddServerMenuOnClick()
    {
        SwitchToMenu(editServerMenu);
    }

    /// <summary>
    /// The selected server is left in PlayerPrefs when the Game scene loads.
    /// </summary>
    public void JoinServerOnClick()
    {
        loadingPanel.SetActive(true);
        SceneManager.LoadScene("Game");
    }

    public void HostServerOnClick()
    {
        SwitchToMenu(selectWorldMenu);
    }

    public void DeleteSelectedServerOnClick()
    {
        DeleteServer();
        PopulateContent();
    }

    public void RefreshOnClick()
    {
        PopulateContent();
    }

    public void UpdateContentHeight(float newHeight)
    {
        RectTransform contentRect = content.GetComponent<RectTransform>();

        contentRect.sizeDelta = new Vector2(contentRect.sizeDelta.x, newHeight);
    }

    public void ClearInputFields()
    {
        serverNameInputField.text = "";
        serverAddressInputField.text = "";
    }

    /// <summary>
    /// The flag means disable: true turns all four buttons off, false turns them on.
    /// </summary>
    private void ToggleButtons(bool disable)
    {
        if (disable)
        {
            joinServerButton.interactable = false;
            editButton.interactable = false;
            deleteButton.interactable = false;
            hostButton.interactable = false;
        }
        else
        {
            joinServerButton.interactable = true;
            editButton.interactable = true;
            deleteButton.interactable = true;
            hostButton.interactable = true;
        }
    }

    /// <summary>
    /// If the file is missing, an error is logged and serverList keeps what it held before.
    /// </summary>
    private void LoadServerListFromJSON()
    {
        string filePath = System.IO.Path.Combine(Application.streamingAssetsPath, "AppData/ServerList.json");

        if (File.Exists(filePath))
        {
            // Read from json's path
            string jsonFromFile = File.ReadAllText(filePath);
            ServerList list = JsonUtility.FromJson<ServerList>(jsonFromFile);

            // Set server list
            this.serverList = list.server_list;

            Debug.Log("Loaded servers: " + this.serverList.Count);
        }
        else
        {
            Debug.LogError("ServerList.json file not found at: " + filePath);
        }
    }

    /// <summary>
    /// Rebuilds the list by destroying the old items, rereading the file, setting the height to 110
    /// per server and placing one ServerItem per entry, 110 apart from y = -50. With three servers
    /// the height is 330 and the items sit at -50, -160 and -270.
    /// </summary>
    private void PopulateContent()
    {
        // Clear the existing child objects
        foreach (Transform child in content.transform)
        {
            // Destroy takes effect at the end of the frame, so the old items disappear then while
            // the new ones are added below.
            Destroy(child.gameObject);
        }
        
        // Set the initial y-position for each ServerItem
        float yPosition = -50;

        LoadServerListFromJSON();

        UpdateContentHeight(110 * serverList.Count);

        // Create and position ServerItem for each server in serverList
        for (int i = 0; i < serverList.Count; i++)
        {
            GameObject newServerItem = Instantiate(serverItemPrefab);
            ServerItem serverItem = newServerItem.GetComponent<ServerItem>();

            // These values are copied to the item's labels in its Start, which runs after this
            // setup.
            serverItem.SetServerItemName(serverList[i].server_name);
            serverItem.SetServerItemAddress(serverList[i].server_address);

            Debug.Log(serverList[i].server_name);

            newServerItem.transform.localPosition = new Vector3(0f, yPosition, 0f);

            // With worldPositionStays false, the local position set above is kept relative to the
            // content object.
            newServerItem.transform.SetParent(content.transform, false);

            // Lower the y-position for the next ServerItem
            yPosition = yPosition - 110;
        }

    }

    /// <summary>
    /// The file is written only when both fields are filled; either way the selection is cleared
    /// and the list rebuilt.
    /// </summary>
    public void AddServerOnClick()
    {
        // Check for empty fields
        if (serverNameInputField.text != "" && serverAddressInputField.text != "")
        {
            // Save the updated server list to the JSON file
            string filePath = System.IO.Path.Combine(Application.streamingAssetsPath, "AppData/ServerList.json");

            // Read existing JSON or create a new one if it doesn't exist
            string jsonFromFile = File.Exists(filePath) ? File.ReadAllText(filePath) : "{}";
            // A missing file is parsed as {}, and WriteAllText below then creates the file.
            ServerList list = JsonUtility.FromJson<ServerList>(jsonFromFile);

            // Check for duplicate server names
            if (list.server_list.Exists(server => server.server_name == serverNameInputField.text))
            {
                duplicatePanel.SetActive(true);
                return;
            }

            // Add the new server
            list.server_list.Add(new Server { server_name = serverNameInputField.text, server_address = serverAddressInputField.text });

            // Write back to the JSON file
            jsonFromFile = JsonUtility.ToJson(list, true);
            File.WriteAllText(filePath, jsonFromFile);

            Debug.Log("New server added to JSON.");
        }

        PlayerPrefs.SetString("SelectedServerName", "");
        PlayerPrefs.Save();
        PlayerPrefs.SetString("SelectedServerAddress", "");
        PlayerPrefs.Save();

        PopulateContent();
    }

    /// <summary>
    /// Removes every entry whose name and address both equal the stored selection, rewrites the
    /// file and clears the selection. With nothing selected both keys are empty, so only entries
    /// with an empty name and an empty address match.
    /// </summary>
    private void DeleteServer()
    {
        string serverName = PlayerPrefs.GetString("SelectedServerName");
        string serverAddress = PlayerPrefs.GetString("SelectedServerAddress");
        string filePath = System.IO.Path.Combine(Application.streamingAssetsPath, "AppData/ServerList.json");

        // Remove the server from the list
        string jsonFromFile = File.ReadAllText(filePath);
        ServerList list = JsonUtility.FromJson<ServerList>(jsonFromFile);
        list.server_list.RemoveAll(server => server.server_name == serverName && server.server_address == serverAddress);

        // Write the updated JSON back to the file
        jsonFromFile = JsonUtility.ToJson(list, true);
        File.WriteAllText(filePath, jsonFromFile);

        // Clear player prefs
        PlayerPrefs.SetString("SelectedServerName", "");
        PlayerPrefs.Save();
        PlayerPrefs.SetString("SelectedServerAddress", "");
        PlayerPrefs.Save();
    }

    private void PrintServerList()
    {
        for (int i = 0; i < serverList.Count; i++)
        {
            Debug.Log(serverList[i].server_name);
        }
    }

    private void DeletePlayerPrefs()
    {
        // Delete all PlayerPrefs
        PlayerPrefs.DeleteAll();

        // Save the changes
        PlayerPrefs.Save();
    }

    public void DeactivateDuplicatePanelOnClick()
    {
        duplicatePanel.SetActive(false);

    }
}

/// <summary>
/// One server entry; its field names are the keys used in ServerList.json.
/// </summary>
[Serializable]
public class Server
{
    public string server_name;
    public string server_address;
}

[Serializable]
public class ServerList
{
    public List<Server> server_list = new List<Server>();
}
