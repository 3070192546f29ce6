// The host's part that Unity plays: builds the MainMenu and Game scenes from the scripts' serialized fields,
// plays their frames on the engine stand-in (stubs/) and takes one typed command a line (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

    public static void Main()
    {
        Application.quitting += () => Environment.Exit(0);
        Start(new PublicIPService().Url);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            try
            {
                Console.Write(Command(line));
            }
            catch (Exception e)
            {
                Console.WriteLine($"Cannot do '{line}': {e.Message}");
            }
        }
        Application.Quit();
    }

    // Makes the prefabs and the two scenes, then loads MainMenu; GameManager asks publicIPServiceURL for the public IP.
    public static void Start(string publicIPServiceURL)
    {
        GameServer.listenAddress = IPAddress.Loopback;
        prefabs["worldSaveItemPrefab"] = Prefab(typeof(WorldSaveItem));
        prefabs["serverItemPrefab"] = Prefab(typeof(ServerItem));
        Resources.assets["Prefabs/Player"] = Prefab(typeof(PlayerController));
        Resources.assets["Prefabs/Player"].tag = "Player";
        Engine.scenes["MainMenu"] = () =>
        {
            Build(typeof(MainMenuManager), typeof(SingleplayerMenuManager), typeof(MultiplayerMenuManager));
            Find("difficultyText").GetComponent<TMP_Text>().text = "Difficulty: Peaceful";
        };
        Engine.scenes["Game"] = () =>
        {
            Build(typeof(GameManager), typeof(GameMenuManager));
            Find("invalidServerPanel").SetActive(false);
            typeof(GameManager).GetField("publicIPServiceURL", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Find("GameManager").GetComponent<GameManager>(), publicIPServiceURL);
        };
        Engine.LoadScene("MainMenu");
    }

    // Runs one command, then one frame (wait: as many as its seconds take); returns what show prints after it.
    public static string Command(string line)
    {
        string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        int frames = 1;
        switch (words.FirstOrDefault())
        {
            case "click":
                string[] target = words[1].Split('.');
                MonoBehaviour script = Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<MonoBehaviour>()).FirstOrDefault(b =>
                    b.GetType().GetMethod(target.Last(), Type.EmptyTypes) != null && (target.Length == 1 || b.GetType().Name == target[0])
                    && (words.Length < 3 || b.transform.Cast<Transform>().Any(child => child.gameObject.GetComponent<TMP_Text>()?.text == words[2])));
                if (script == null) throw new ArgumentException("nothing to click: " + line);
                Engine.Call(script, target.Last());
                break;
            case "type":
                Find(words[1]).GetComponent<TMP_InputField>().text = words.Length > 2 ? words[2] : "";
                break;
            case "key":
            case "hold":
                Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), words[1]), words[0] == "hold" ? int.Parse(words[2]) : 1);
                break;
            case "wait":
                frames = (int)Math.Round(double.Parse(words[1], CultureInfo.InvariantCulture) / Time.deltaTime);
                break;
            case "show":
            case null:
                break;
            default:
                throw new ArgumentException("commands: click, type, key, hold, wait, show");
        }
        for (int i = 0; i < frames; i++) Engine.Frame();
        return words.FirstOrDefault() == "show" ? Show() : "";
    }

    // Each active object with its text, each button's state and each player's position.
    static string Show()
    {
        var shown = new StringBuilder();
        foreach (GameObject obj in Engine.objects.Where(g => g.activeInHierarchy))
        {
            shown.Append(obj.name);
            if (obj.GetComponent<TMP_Text>() is TMP_Text label) shown.Append(": " + label.text);
            if (obj.GetComponent<TMP_InputField>() is TMP_InputField input) shown.Append(": " + input.text);
            if (obj.GetComponent<Button>() is Button button) shown.Append(button.interactable ? " (interactable)" : " (not interactable)");
            if (obj.tag == "Player") shown.Append(" at " + obj.transform.position);
            shown.AppendLine();
        }
        return shown.ToString();
    }

    static GameObject Find(string name) => Engine.objects.FirstOrDefault(g => g.name == name);

    static GameObject New(string name)
    {
        var obj = new GameObject(name);
        Engine.objects.Add(obj);
        return obj;
    }

    static GameObject Prefab(Type script)
    {
        var root = new GameObject(script.Name);
        Wire(root.AddComponent(script), field =>
        {
            var child = new GameObject(field);
            child.transform.SetParent(root.transform, false);
            return child;
        });
        return root;
    }

    // Each script of the scene on an object of its own; its fields wired as Unity's inspector would.
    static void Build(params Type[] scripts)
    {
        foreach (Component script in scripts.Select(type => New(type.Name).AddComponent(type)).ToList())
        {
            // A field gets its own object named after it (with the script's name before it if another
            // script took the name), but for the select world menu that hosting shares with singleplayer.
            Wire(script, field => Find(field) == null ? New(field) : field == "selectWorldMenu" ? Find(field) : New(script.GetType().Name + "." + field));
        }
    }

    // A serialized field gets the prefab of its name, the scene's script of its type, or an object from
    // objectFor with the component that its type names.
    static void Wire(Component script, Func<string, GameObject> objectFor)
    {
        foreach (FieldInfo field in script.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.IsDefined(typeof(SerializeField))))
        {
            Type type = field.FieldType;
            if (prefabs.ContainsKey(field.Name))
                field.SetValue(script, prefabs[field.Name]);
            else if (type.Assembly == script.GetType().Assembly)
                field.SetValue(script, Engine.objects.SelectMany(g => g.GetComponents<Component>()).FirstOrDefault(type.IsInstanceOfType));
            else if (type == typeof(GameObject))
                field.SetValue(script, objectFor(field.Name));
            else if (typeof(Component).IsAssignableFrom(type))
                field.SetValue(script, objectFor(field.Name).AddComponent(type));
        }
    }
}
