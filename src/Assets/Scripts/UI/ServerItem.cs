/*
 * Shows one saved server in the multiplayer list. The manager stores the name and address on the
 * item, and Start copies them to the two labels. A click writes the label texts into PlayerPrefs
 * as the selected server, which enables the menu's buttons.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ServerItem : MonoBehaviour
{
    [Header("Server Item Fields")]
    [SerializeField] private TMP_Text serverNameText;
    [SerializeField] private TMP_Text serverAddressText;
    [SerializeField] private string serverName;
    [SerializeField] private string serverAddress;

    private void Start()
    {
        // Start runs after the setters called in the creating frame, so the labels show the values
        // passed in.
        serverNameText.text = serverName;
        serverAddressText.text = serverAddress;
    }

    public void UpdateSelectedServerOnClick()
    {
        PlayerPrefs.SetString("SelectedServerName", serverNameText.text);
        Debug.Log("Updated SelectedServerName: " + PlayerPrefs.GetString("SelectedServerName"));
        PlayerPrefs.Save();

        PlayerPrefs.SetString("SelectedServerAddress", serverAddressText.text);
        Debug.Log("Updated SelectedServerAddress: " + PlayerPrefs.GetString("SelectedServerAddress"));
        PlayerPrefs.Save();
    }

    public void SetServerItemName(string serverName)
    {
        this.serverName = serverName;
    }

    public void SetServerItemAddress(string serverAddress)
    {
        this.serverAddress = serverAddress;
    }
}
