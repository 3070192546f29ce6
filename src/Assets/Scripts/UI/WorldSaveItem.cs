/*
 * List entry for one world save; a click stores its label text as the selected world, which the
 * singleplayer menu reads to enable its buttons.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class WorldSaveItem : MonoBehaviour
{
    [Header("World Save Item Fields")]
    [SerializeField] private TMP_Text worldSaveNameText;

    private void Start()
    {

    }

    public void UpdateSelectedWorldSaveOnClick()
    {
        PlayerPrefs.SetString("SelectedWorldSave", worldSaveNameText.text);
        Debug.Log("Updated SelectedWorldSave: " + PlayerPrefs.GetString("SelectedWorldSave"));
        PlayerPrefs.Save();
    }
}
