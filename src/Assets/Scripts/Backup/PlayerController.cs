using System.IO;
using UnityEngine;

/// <summary>
/// Moves the object in the XY plane from W/A/S/D.
/// </summary>
public class PlayerController : MonoBehaviour
{
    [Header("Player Controller Fields")]

    [SerializeField]
    private string playerName = "";

    [SerializeField]
    private float speed = 5.0f;

    [SerializeField]
    private string configPlayerName;

    private GameClient gameClient;

    private void Awake()
    {
        // Returns null when the scene has no GameClient, which is the singleplayer case.
        gameClient = FindFirstObjectByType<GameClient>();

        GetPlayerName();
    }

    void Update()
    {
        // When connected, movement ignores ChatState and the name check.
        if (gameClient != null && gameClient.IsConnected) // Multiplayer mode
        {
            HandleMovement();
        }
        else if (PlayerPrefs.GetInt("ChatState") == 0)
        {
            // playerName is set by SetPlayerName after Awake, so only the local player's spawned
            // object moves.
            if (playerName.Equals(configPlayerName))
            {
                //Singleplayer
                HandleMovement();
            }
        }
    }

    void HandleMovement()
    {
        // Handle keyboard input
        float moveHorizontal = 0f;
        float moveVertical = 0f;

        // Vertical movement (W and S keys)
        if (Input.GetKey(KeyCode.W))
        {
            moveVertical = 1f;  // Move up
        }
        else if (Input.GetKey(KeyCode.S))
        {
            moveVertical = -1f; // Move down
        }

        // Horizontal movement (A and D keys)
        if (Input.GetKey(KeyCode.A))
        {
            moveHorizontal = -1f; // Move left
        }
        else if (Input.GetKey(KeyCode.D))
        {
            moveHorizontal = 1f;  // Move right
        }

        // Normalize the movement vector to prevent faster movement diagonally
        Vector3 movement = new Vector3(moveHorizontal, moveVertical, 0f).normalized;

        // Move the object in the world space, no collision detection
        transform.position += movement * speed * Time.deltaTime;
    }

    public void SetPlayerName(string playerName)
    {
        this.playerName = playerName;
    }

    private void GetPlayerName()
    {
        // Define the configuration file path
        string filePath = Path.Combine(Application.streamingAssetsPath, "AppData/PlayerConfig.json");

        string json = File.ReadAllText(filePath);

        PlayerConfig loadedData = JsonUtility.FromJson<PlayerConfig>(json);

        configPlayerName = loadedData.player_name;
    }
}
