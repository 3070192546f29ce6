/*
 * Runs the singleplayer menu, which lists world saves, one JSON file per world under
 * AppData/WorldSaves in streaming assets, and creates, renames, deletes and opens them. The
 * selected world is a file name without its extension, kept in PlayerPrefs under
 * SelectedWorldSave; WorldSaveItem writes it on click, and Start and DeleteWorldSave clear it.
 * Update reads it every frame to enable or disable the play, edit and delete buttons. Creating a
 * world writes its file, selects it and loads the Game scene. Renaming and deleting go through
 * DeleteWorldSave and then rebuild the list with PopulateContent.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

public class SingleplayerMenuManager : MonoBehaviour
{
    public static SingleplayerMenuManager instance;

    [Header("Menu Panels")]
    [SerializeField] private GameObject selectWorldMenu;
    [SerializeField] private GameObject createNewWorldMenu;
    [SerializeField] private GameObject editWorldMenu;
    [SerializeField] private GameObject duplicatePanel;
    [SerializeField] private GameObject emptyPanel;
    [SerializeField] private GameObject loadingPanel;
    [SerializeField] private GameObject content;

    [Header("Buttons")]
    [SerializeField] private Button playSelectedWorldButton;
    [SerializeField] private Button editButton;
    [SerializeField] private Button deleteButton;

    [Header("Other")]
    [SerializeField] private GameObject worldSaveItemPrefab;
    [SerializeField] private TMP_InputField worldNameInputField;
    [SerializeField] private TMP_InputField editWorldNameInputField;
    [SerializeField] private TMP_Text difficultyText;

    /// <summary>
    /// Steps the label through Peaceful, Easy, Normal, Hard and back to Peaceful; Hard and any
    /// unmatched text fall to the default.
    /// </summary>
    public void CycleDifficulty()
    {
        string currentDifficulty = difficultyText.text;
        switch (currentDifficulty)
        {
            case "Difficulty: Peaceful":
                difficultyText.text = "Difficulty: Easy";
                break;
            case "Difficulty: Easy":
                difficultyText.text = "Difficulty: Normal";
                break;
            case "Difficulty: Normal":
                difficultyText.text = "Difficulty: Hard";
                break;
            default:
                difficultyText.text = "Difficulty: Peaceful";
                break;
        }
    }

    private void Start()
    {
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            Destroy(gameObject);
        }

        SwitchToMenu(selectWorldMenu);
        // False enables the buttons; the next Update turns them off because the selection is
        // cleared below.
        ToggleButtons(false);
        duplicatePanel.SetActive(false);
        loadingPanel.SetActive(false);
        PlayerPrefs.SetString("SelectedWorldSave", "");
        PlayerPrefs.Save();
        worldNameInputField.text = "";
        PopulateContent();
        Debug.Log("Selected World Save: " + PlayerPrefs.GetString("SelectedWorldSave"));
    }

    private void Update()
    {
        if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == null)
        {
            ToggleButtons(true);
        }

        // All three buttons are off while no world is selected and on once a WorldSaveItem has
        // stored a name.
        ToggleButtons(PlayerPrefs.GetString("SelectedWorldSave").Equals(""));

        PlayerPrefs.Save();
    }

    /// <summary>
    /// All six panels are hidden, popups and loading panel included, so any switch also dismisses
    /// an open popup.
    /// </summary>
    public void SwitchToMenu(GameObject menu)
    {
        selectWorldMenu.SetActive(false);
        createNewWorldMenu.SetActive(false);
        editWorldMenu.SetActive(false);
        duplicatePanel.SetActive(false);
        emptyPanel.SetActive(false);
        loadingPanel.SetActive(false);

        menu.SetActive(true);
    }

    public void OpenSelectWorldMenuOnClick()
    {
        SwitchToMenu(selectWorldMenu);
    }

    public void OpenCreateNewWorldMenuOnClick()
    {
        worldNameInputField.text = "";
        SwitchToMenu(createNewWorldMenu);
    }

    public void PlaySelectedWorldOnClick()
    {
        Debug.Log("Loading World Save: " + PlayerPrefs.GetString("SelectedWorldSave"));
        LoadWorldSave();
    }

    public void EditSelectedWorldOnClick()
    {
        // Prefills the rename field with the current name; EditWorld later uses the same stored
        // key to find the old file.
        editWorldNameInputField.text = PlayerPrefs.GetString("SelectedWorldSave");
        SwitchToMenu(editWorldMenu);
    }

    public void DeleteSelectedWorldOnClick()
    {
        DeleteWorldSave();
        PopulateContent();
    }

    public void DeactivatePanelsOnClick()
    {
        duplicatePanel.SetActive(false);
        emptyPanel.SetActive(false);
    }

    public void UpdateContentHeight(float newHeight)
    {
        RectTransform contentRect = content.GetComponent<RectTransform>();

        contentRect.sizeDelta = new Vector2(contentRect.sizeDelta.x, newHeight);
    }

    private void ToggleButtons(bool disable)
    {
        if (disable)
        {
            playSelectedWorldButton.interactable = false;
            editButton.interactable = false;
            deleteButton.interactable = false;
        }
        else
        {
            playSelectedWorldButton.interactable = true;
            editButton.interactable = true;
            deleteButton.interactable = true;
        }
    }

    /// <summary>
    /// The name is checked for emptiness first, then against an existing file. A new world gets the
    /// shown difficulty and one player placed at the origin and named from PlayerConfig.json. For
    /// the name Alpha the file is AppData/WorldSaves/Alpha.json, and after the write Alpha becomes
    /// the selection.
    /// </summary>
    public void CreateNewWorld()
    {
        string worldName = worldNameInputField.text;
        string filePath = Path.Combine(Application.streamingAssetsPath, "AppData/WorldSaves", worldName + ".json");

        // Check for empty string
        if (worldName == "")
        {
            Debug.Log("Empty World Name");
            emptyPanel.SetActive(true);
            return;
        }

        // Check for duplicate world name
        if (File.Exists(filePath))
        {
            Debug.Log("Duplicate World Name");
            duplicatePanel.SetActive(true);
            return;
        }

        // Create a new WorldData object
        Debug.Log("Created New World: " + worldName);
        WorldData worldData = new WorldData
        {
            world_name = worldName,
            difficulty = GetDifficulty(),
            players = new PlayerData[] { new PlayerData(GetPlayerName(), new Position(0f, 0f, 0f)) }
        };

        string json = JsonUtility.ToJson(worldData, true);

        // Write the JSON string to a file
        File.WriteAllText(filePath, json);

        // Load New World
        PlayerPrefs.SetString("SelectedWorldSave", worldName);
        PlayerPrefs.Save();
        LoadWorldSave();
    }

    /// <summary>
    /// Renames a world by writing a new file that holds the old world's difficulty and players,
    /// then deleting the old file. Entering the current name counts as a duplicate, because that
    /// file already exists.
    /// </summary>
    public void EditWorld()
    {
        string worldName = editWorldNameInputField.text;
        string filePath = Path.Combine(Application.streamingAssetsPath, "AppData/WorldSaves", worldName + ".json");

        // Check for empty string
        if (worldName == "")
        {
            Debug.Log("Empty World Name");
            emptyPanel.SetActive(true);
            return;
        }

        // Check for duplicate world name
        if (File.Exists(filePath))
        {
            Debug.Log("Duplicate World Name");
            duplicatePanel.SetActive(true);
            return;
        }

        // Keep the selected world's difficulty and players under the new name
        string selectedFilePath = Path.Combine(Application.streamingAssetsPath, "AppData/WorldSaves", PlayerPrefs.GetString("SelectedWorldSave") + ".json");
        WorldData selectedWorldData = JsonUtility.FromJson<WorldData>(File.ReadAllText(selectedFilePath));

        // Create a new WorldData object
        Debug.Log("Edited World: " + worldName);
        WorldData worldData = new WorldData
        {
            world_name = worldName,
            difficulty = selectedWorldData.difficulty,
            players = selectedWorldData.players
        };

        string json = JsonUtility.ToJson(worldData, true);

        // Write the JSON string to a file
        File.WriteAllText(filePath, json);

        // Must follow the write: DeleteWorldSave still reads the old name from PlayerPrefs,
        // removes that file and clears the selection.
        DeleteWorldSave();
        PopulateContent();
        SwitchToMenu(selectWorldMenu);
    }

    /// <summary>
    /// Removes the selected world's list item and its file, then clears the selection; a missing
    /// file is skipped.
    /// </summary>
    private void DeleteWorldSave()
    {
        string worldName = PlayerPrefs.GetString("SelectedWorldSave");
        string filePath = Path.Combine(Application.streamingAssetsPath, "AppData/WorldSaves", worldName + ".json");

        // Destroy the child object with the matching world name
        foreach (Transform child in content.transform)
        {
            // Assuming TMP_Text is a child component of each child object
            TMP_Text childText = child.GetComponentInChildren<TMP_Text>();

            if (childText != null && childText.text == worldName)
            {
                Destroy(child.gameObject);
            }
        }

        // Delete the JSON file
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }

        // Clear player prefs
        PlayerPrefs.SetString("SelectedWorldSave", "");
        PlayerPrefs.Save();
    }

    public void LoadWorldSave()
    {
        SceneManager.LoadScene("Game");
    }

    /// <summary>
    /// Strips the Difficulty prefix from the label; unmatched text gives Peaceful.
    /// </summary>
    public string GetDifficulty()
    {
        string currentDifficulty = difficultyText.text;

        switch (currentDifficulty)
        {
            case "Difficulty: Peaceful":
                return "Peaceful";
            case "Difficulty: Easy":
                return "Easy";
            case "Difficulty: Normal":
                return "Normal";
            case "Difficulty: Hard":
                return "Hard";
            default:
                return "Peaceful";
        }
    }

    /// <summary>
    /// Builds one item per .json file in the saves folder. Each item is labelled with its file name
    /// without the extension, and the content height is 110 per file. Two saves give a height of
    /// 220 and items at y = -50 and -160.
    /// </summary>
    private void PopulateContent()
    {
        // Clear the existing child objects
        foreach (Transform child in content.transform)
        {
            Destroy(child.gameObject);
        }
        
        // Set the initial y-position for each worldSaveItem
        float yPosition = -50;

        // Set content height
        UpdateContentHeight(110 * Directory.GetFiles(Path.Combine(Application.streamingAssetsPath,"AppData/WorldSaves"), "*.json").Length);

        // Loop through JSON file
        string[] files = Directory.GetFiles(Path.Combine(Application.streamingAssetsPath,"AppData/WorldSaves"), "*.json");

        foreach (string filePath in files)
        {
            // Extract the file name without extension, as is
            string worldName = Path.GetFileNameWithoutExtension(filePath);

            // Instantiate a new child object based on the world save item prefab
            GameObject newChild = Instantiate(worldSaveItemPrefab);

            // Set the name of the child object to the extracted world name
            TMP_Text childText = newChild.GetComponentInChildren<TMP_Text>();
            // Items without a TMP_Text keep the prefab's text.
            if (childText)
            {
                childText.text = worldName;
            }

            // Set the local position of each worldSaveItem
            newChild.transform.localPosition = new Vector3(0f, yPosition, 0f);

            // Set the parent of the cloned object to contentTransform
            newChild.transform.SetParent(content.transform, false);

            // Lower the y-position for the next worldSaveItem
            yPosition = yPosition - 110;
        }

    }

    /// <summary>
    /// Clears the server selection keys that MultiplayerMenuManager also reads.
    /// </summary>
    public void ClearSelectedServer()
    {
        // Clear player prefs
        PlayerPrefs.SetString("SelectedServerName", "");
        PlayerPrefs.Save();
        PlayerPrefs.SetString("SelectedServerAddress", "");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// PlayerConfig.json must exist, since it is read without a check.
    /// </summary>
    private string GetPlayerName()
    {
        // Read JSON data from the file
        string filePath = Path.Combine(Application.streamingAssetsPath, "AppData/PlayerConfig.json");
        string readJson = File.ReadAllText(filePath);
        PlayerConfig playerConfig = JsonUtility.FromJson<PlayerConfig>(readJson);

        return playerConfig.player_name;
    }
}
