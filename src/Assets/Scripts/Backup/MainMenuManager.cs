/*
 * Runs the main menu. Awake keeps a static instance, wipes PlayerPrefs, and opens the name panel
 * while the player config still holds "Player1", otherwise the main menu. SwitchToMenu shows one
 * of six panels and clears PlayerPrefs again, so no selection stored there survives a menu change.
 * The name panel writes a new player_name into the shared config file, which the in-game scripts
 * read.
 */
using System.IO;
using TMPro;
using UnityEngine;

public class MainMenuManager : MonoBehaviour
{
    public static MainMenuManager instance;

    [Header("Menu Panels")]

    [SerializeField]
    private GameObject mainMenu;

    [SerializeField]
    private GameObject singleplayerMenu;

    [SerializeField]
    private GameObject multiplayerMenu;

    [SerializeField]
    private GameObject optionsMenu;

    [SerializeField]
    private GameObject selectNamePanel;

    [SerializeField]
    private GameObject invalidInputNamePanel;

    [Header("Select Name Panel")]

    [SerializeField]
    private TMP_InputField nameInputField;

    private void Awake()
    {
        // Check if the instance is already assigned
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            Destroy(gameObject);
        }

        // Clears the selected world, server and chat flag left by a previous session.
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();

        if (IsPlayer1())
        {
            SwitchToMenu(selectNamePanel);
        }
        else
        {
            SwitchToMenu(mainMenu);
        }
    }

    public void SwitchToMenu(GameObject menu)
    {
        mainMenu.SetActive(false);
        singleplayerMenu.SetActive(false);
        multiplayerMenu.SetActive(false);
        optionsMenu.SetActive(false);
        selectNamePanel.SetActive(false);
        invalidInputNamePanel.SetActive(false);

        menu.SetActive(true);

        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
    }

    public void OpenMainMenuOnClick()
    {
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
        SwitchToMenu(mainMenu);
    }


    public void OpenSingleplayerMenuOnClick()
    {
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
        SwitchToMenu(singleplayerMenu);
    }

    public void OpenMultiplayerMenuOnClick()
    {
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
        SwitchToMenu(multiplayerMenu);
    }

    public void OpenOptionsOnClick()
    {
        SwitchToMenu(optionsMenu);
    }

    public void UpdateNameConfigOnClick()
    {
        // Retrieve the input name
        string newName = nameInputField.text;

        // Validate that the name isn't empty or invalid
        if (!string.IsNullOrEmpty(newName) && !newName.Equals("Player1"))
        {
            // Define the configuration file path
            string filePath = Path.Combine(Application.streamingAssetsPath, "AppData/PlayerConfig.json");

            string json = File.ReadAllText(filePath);

            PlayerConfig loadedData = JsonUtility.FromJson<PlayerConfig>(json);

            // The file is rewritten from PlayerConfig, which holds only player_name.
            loadedData.player_name = newName;

            string updatedJson = JsonUtility.ToJson(loadedData, true);

            File.WriteAllText(filePath, updatedJson);

            Debug.Log($"Player name updated to: {newName}");
            SwitchToMenu(mainMenu);
        }
        else
        {
            // Leaves the name panel open and overlays the error panel, which
            // DeactivateInvalidNamePanelOnClick hides.
            invalidInputNamePanel.SetActive(true);
        }
    }

    public void DeactivateInvalidNamePanelOnClick()
    {
        invalidInputNamePanel.SetActive(false);
    }

    public void QuitGameOnClick()
    {
        Application.Quit();
    }

    private bool IsPlayer1()
    {
        // Define the configuration file path
        string filePath = Path.Combine(Application.streamingAssetsPath, "AppData/PlayerConfig.json");

        string json = File.ReadAllText(filePath);

        PlayerConfig loadedData = JsonUtility.FromJson<PlayerConfig>(json);

        return loadedData.player_name == "Player1";
    }
}

/// <summary>
/// Shape of AppData/PlayerConfig.json, read by each script that needs the local player name.
/// </summary>
[System.Serializable]
public class PlayerConfig
{
    public string player_name;
}
