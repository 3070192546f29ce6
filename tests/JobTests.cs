using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// The scripts keep static state (GameManager.gameState, the menu singletons, PlayerPrefs).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test a job of shared/JOBS.md, played through the example's scenes and commands on a copy of StreamingAssets.
public class JobTests : IDisposable
{
    /// <summary>
    /// Created once for the whole class, so every test's Game scene asks the same local listener,
    /// whose background thread stays up for the run.
    /// </summary>
    static readonly string publicIPServiceURL = new PublicIPService().Url;
    /// <summary>
    /// Incremented by the handler that the static constructor adds once; adding it in the instance
    /// constructor would add one more handler per test, and a single Quit would then count several
    /// times.
    /// </summary>
    static int quits;
    /// <summary>
    /// A new random folder for each test instance; it does not exist until the constructor copies
    /// the first file into it.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    /// <summary>
    /// Main's handler, which exits the process, is never added here, because Main is not run; a
    /// quit only bumps the counter.
    /// </summary>
    static JobTests() => Application.quitting += () => quits++;

    public JobTests()
    {
        string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StreamingAssets");
        foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
        {
            // file.Substring(shipped.Length) keeps its leading separator:
            // StreamingAssets/AppData/a.json gives /AppData/a.json. Plain concatenation is used
            // because Path.Combine would treat that rooted part as the whole path.
            Directory.CreateDirectory(Path.GetDirectoryName(data + file.Substring(shipped.Length)));
            File.Copy(file, data + file.Substring(shipped.Length));
        }
        Application.streamingAssetsPath = data;
        // Static, so without this it would still hold the state of an earlier test's game.
        GameManager.gameState = null;
        // Loads MainMenu afresh; its scripts get their Start on the frame of the first command.
        Program.Start(publicIPServiceURL);
    }

    /// <summary>
    /// Recursive, so the saves that the test wrote go with the copy.
    /// </summary>
    public void Dispose() => Directory.Delete(data, true);

    // Runs the commands; the lines that the last one shows.
    static string[] Run(params string[] commands) => commands.Aggregate("", (shown, command) => Program.Command(command)).Split('\n');

    /// <summary>
    /// Sets the player name first, because MainMenu opens on the name panel (see the first test).
    /// The given commands follow in the same run, and only the last command's show output is
    /// returned.
    /// </summary>
    static string[] Named(params string[] commands) => Run(new[] { "type nameInputField Ada", "click UpdateNameConfigOnClick" }.Concat(commands).ToArray());

    /// <summary>
    /// A click with a third word picks the world item whose child text equals that word, so the
    /// test must have written an Alpha save with World before calling this.
    /// </summary>
    static string[] PlayAlpha(params string[] commands) =>
        Named(new[] { "click OpenSingleplayerMenuOnClick", "click UpdateSelectedWorldSaveOnClick Alpha", "click PlaySelectedWorldOnClick" }.Concat(commands).ToArray());

    string AppData(string file) => Path.Combine(data, "AppData", file);

    /// <summary>
    /// Writes one offline player at (1, y, 0) on Easy. File.WriteAllText creates no folders, so
    /// AppData/WorldSaves must already exist in the shipped copy.
    /// </summary>
    void World(string name, float y = 0) => File.WriteAllText(AppData($"WorldSaves/{name}.json"),
        $"{{\"world_name\": \"{name}\", \"difficulty\": \"Easy\", \"players\": [{{\"name\": \"Ada\", \"position\": {{\"x\": 1, \"y\": {y}, \"z\": 0}}, \"online\": false}}]}}");

    /// <summary>
    /// Arguments come in name, address pairs: four arguments give two entries, and an odd last one
    /// is dropped by the integer division. The values go into the JSON unescaped, so they must not
    /// contain a quote or a backslash.
    /// </summary>
    void Servers(params string[] namesAndAddresses) => File.WriteAllText(AppData("ServerList.json"), "{\"server_list\": [" + string.Join(", ",
        Enumerable.Range(0, namesAndAddresses.Length / 2).Select(i => $"{{\"server_name\": \"{namesAndAddresses[2 * i]}\", \"server_address\": \"{namesAndAddresses[2 * i + 1]}\"}}")) + "]}");

    T Saved<T>(string file) => JsonUtility.FromJson<T>(File.ReadAllText(AppData(file)));

    /// <summary>
    /// Lets the system pick an unused port and releases it at once; the port is only likely, not
    /// certain, to stay free until the game binds or dials it.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Uses a single Read of at most 256 bytes, so the reply must arrive in one piece. With the
    /// 5-second timeout, a silent peer makes Read throw an IOException instead of blocking the
    /// test.
    /// </summary>
    static string Receive(TcpClient client)
    {
        client.ReceiveTimeout = 5000;
        var buffer = new byte[256];
        return Encoding.ASCII.GetString(buffer, 0, client.GetStream().Read(buffer, 0, buffer.Length));
    }

    /// <summary>
    /// Sends the name with no line ending or length prefix, then returns the server's first reply.
    /// </summary>
    static string SendName(TcpClient client, string name)
    {
        byte[] message = Encoding.ASCII.GetBytes("PLAYERNAME:" + name);
        client.GetStream().Write(message, 0, message.Length);
        return Receive(client);
    }

    [Fact]
    public void ChoosingANameWritesItAndOpensTheMainMenu()
    {
        // The frame of the show command is the scene's first, so MainMenu's Start has run and the
        // name panel is still up.
        Assert.Contains("selectNamePanel", Run("show"));
        string[] shown = Named("show");
        Assert.Contains("mainMenu", shown);
        Assert.DoesNotContain("selectNamePanel", shown);
        // The chosen name is written to PlayerConfig.json in the copy's AppData.
        Assert.Equal("Ada", Saved<PlayerConfig>("PlayerConfig.json").player_name);
    }

    [Fact]
    public void MenusSwitchAndQuitEndsTheGame()
    {
        string[] shown = Named("click OpenSingleplayerMenuOnClick", "show");
        Assert.Contains("singleplayerMenu", shown);
        Assert.DoesNotContain("mainMenu", shown);
        Assert.Contains("multiplayerMenu", Run("click OpenMultiplayerMenuOnClick", "show"));
        Assert.Contains("optionsMenu", Run("click OpenOptionsOnClick", "show"));
        Assert.Contains("mainMenu", Run("click OpenMainMenuOnClick", "show"));
        int before = quits;
        // QuitGameOnClick raises Application.quitting, which here only bumps the counter.
        Run("click QuitGameOnClick");
        Assert.Equal(before + 1, quits);
    }

    [Fact]
    public void WorldListShowsEachSaveAndSelectingOneEnablesItsButtons()
    {
        World("Alpha");
        World("Beta");
        string[] shown = Named("click OpenSingleplayerMenuOnClick", "show");
        // Sorted because the test does not check the order of the world items.
        Assert.Equal(new[] { "worldSaveNameText: Alpha", "worldSaveNameText: Beta" }, shown.Where(line => line.StartsWith("worldSaveNameText")).OrderBy(line => line));
        Assert.Contains("playSelectedWorldButton (not interactable)", shown);
        // Selects the item whose child text is Beta; only after that do play, edit and delete
        // become interactable.
        shown = Run("click UpdateSelectedWorldSaveOnClick Beta", "show");
        Assert.Contains("playSelectedWorldButton (interactable)", shown);
        Assert.Contains("editButton (interactable)", shown);
        Assert.Contains("deleteButton (interactable)", shown);
    }

    [Fact]
    public void CreatingAWorldWritesItsFileAndPlaysIt()
    {
        // Starting from the Peaceful that the MainMenu scene sets, two CycleDifficulty clicks are
        // expected to give Normal in the saved file.
        string[] shown = Named("click OpenSingleplayerMenuOnClick", "click OpenCreateNewWorldMenuOnClick", "type worldNameInputField Alpha",
            "click CycleDifficulty", "click CycleDifficulty", "click CreateNewWorld", "show");
        // A new world starts its player at the origin.
        Assert.Contains("Ada at (0.00, 0.00, 0.00)", shown);
        WorldData world = Saved<WorldData>("WorldSaves/Alpha.json");
        Assert.Equal(("Alpha", "Normal", "Ada"), (world.world_name, world.difficulty, world.players.Single().name));
    }

    [Fact]
    public void PlayingAWorldPlacesThePlayerWhoMovesWhileTheChatIsClosed()
    {
        World("Alpha", 2);
        Assert.Contains("Ada at (1.00, 2.00, 0.00)", PlayAlpha("show"));
        // Playing a save marks its player online in the shared game state.
        Assert.True(GameManager.gameState.playerList.Single().online);
        // hold D 10 keeps D held for ten frames: the hold command's own frame and nine of the ten
        // frames that wait 0.2 runs (0.2 / 0.02). The expected step from x 1 to x 2 is therefore
        // 0.1 per held frame; S then takes y from 2 to 1 the same way.
        Assert.Contains("Ada at (2.00, 1.00, 0.00)", Run("hold D 10", "wait 0.2", "hold S 10", "wait 0.2", "show"));
        // Return opens the chat, and W held for ten frames must then leave the position unchanged.
        Assert.Contains("Ada at (2.00, 1.00, 0.00)", Run("key Return", "hold W 10", "wait 0.2", "show"));
    }

    [Fact]
    public void EditingAWorldReplacesItsFile()
    {
        World("Alpha", 2);
        string[] shown = Named("click OpenSingleplayerMenuOnClick", "click UpdateSelectedWorldSaveOnClick Alpha", "click EditSelectedWorldOnClick",
            "type editWorldNameInputField Beta", "click CycleDifficulty", "click EditWorld", "show");
        Assert.Contains("worldSaveNameText: Beta", shown);
        Assert.DoesNotContain("worldSaveNameText: Alpha", shown);
        Assert.False(File.Exists(AppData("WorldSaves/Alpha.json")));
        WorldData world = Saved<WorldData>("WorldSaves/Beta.json");
        // The renamed save keeps the player's y of 2 from the old file, while Alpha.json is gone.
        Assert.Equal(("Beta", "Easy", 2f), (world.world_name, world.difficulty, world.players.Single().position.y));
    }

    [Fact]
    public void DeletingAWorldRemovesItsFileAndItem()
    {
        World("Alpha");
        World("Beta");
        string[] shown = Named("click OpenSingleplayerMenuOnClick", "click UpdateSelectedWorldSaveOnClick Alpha", "click DeleteSelectedWorldOnClick", "show");
        Assert.DoesNotContain("worldSaveNameText: Alpha", shown);
        Assert.Contains("worldSaveNameText: Beta", shown);
        Assert.False(File.Exists(AppData("WorldSaves/Alpha.json")));
        Assert.True(File.Exists(AppData("WorldSaves/Beta.json")));
    }

    [Fact]
    public void ServerListShowsEachServerAndSelectingOneEnablesItsButtons()
    {
        Servers("Home", "localhost:7777", "Club", "localhost:7778");
        string[] shown = Named("click OpenMultiplayerMenuOnClick", "show");
        Assert.Contains("serverNameText: Home", shown);
        // Each item shows its name and its address in separate texts.
        Assert.Contains("serverAddressText: localhost:7778", shown);
        Assert.Contains("joinServerButton (not interactable)", shown);
        shown = Run("click UpdateSelectedServerOnClick Club", "show");
        Assert.Contains("joinServerButton (interactable)", shown);
        // The MultiplayerMenuManager prefix comes from Build: SingleplayerMenuManager took the
        // plain names editButton and deleteButton first.
        Assert.Contains("MultiplayerMenuManager.editButton (interactable)", shown);
        Assert.Contains("MultiplayerMenuManager.deleteButton (interactable)", shown);
        Assert.Contains("hostButton (interactable)", shown);
        // Rewriting the file alone changes nothing on screen; RefreshOnClick reads it again and
        // drops Club.
        Servers("Home", "localhost:7777");
        Assert.DoesNotContain("serverNameText: Club", Run("click RefreshOnClick", "show"));
    }

    [Fact]
    public void AddingServersWritesThemToTheList()
    {
        // The input fields are typed again before the second add.
        string[] shown = Named("click OpenMultiplayerMenuOnClick", "click OpenAddServerMenuOnClick",
            "type serverNameInputField Home", "type serverAddressInputField localhost:7777", "click AddServerOnClick",
            "type serverNameInputField Club", "type serverAddressInputField localhost:7778", "click AddServerOnClick", "show");
        Assert.Contains("serverNameText: Club", shown);
        // The file keeps the servers in the order they were added.
        Assert.Equal(new[] { "Home localhost:7777", "Club localhost:7778" },
            Saved<ServerList>("ServerList.json").server_list.Select(server => server.server_name + " " + server.server_address));
    }

    [Fact]
    public void DeletingAServerRemovesItFromTheList()
    {
        Servers("Home", "localhost:7777", "Club", "localhost:7778");
        string[] shown = Named("click OpenMultiplayerMenuOnClick", "click UpdateSelectedServerOnClick Home", "click DeleteSelectedServerOnClick", "show");
        Assert.DoesNotContain("serverNameText: Home", shown);
        Assert.Equal("Club", Saved<ServerList>("ServerList.json").server_list.Single().server_name);
    }

    [Fact]
    public void HostingAWorldListensNamesClientsAndAnswersPlayerNames()
    {
        // The port goes into the server list; hosting that server and then playing Alpha starts a
        // GameServer on it, on the loopback address that Program.Start set.
        int port = FreePort();
        World("Alpha");
        Servers("Local", $"127.0.0.1:{port}");
        Named("click OpenMultiplayerMenuOnClick", "click UpdateSelectedServerOnClick Local", "click HostServerOnClick",
            "click UpdateSelectedWorldSaveOnClick Alpha", "click PlaySelectedWorldOnClick");
        // Taken now so the finally block can stop this server even if an assertion fails or the
        // replay below builds a new GameManager.
        GameServer server = UnityEngine.Object.FindFirstObjectByType<GameManager>().GetServer();
        // Waits up to 5 seconds for the chat to report the start before connecting; this wait
        // itself is not asserted.
        SpinWait.SpinUntil(() => GameManager.gameState.ChatText?.Contains("Server started") == true, 5000);
        try
        {
            using (var first = new TcpClient("127.0.0.1", port))
            using (var second = new TcpClient("127.0.0.1", port))
            {
                // Each client must get PlayerNameReceived as its first reply to the name message.
                Assert.Equal("PlayerNameReceived", SendName(first, "Ada"));
                Assert.Equal("PlayerNameReceived", SendName(second, "Bo"));
                // The first Return opens the chat and the second sends /players. The lines from
                // show are joined again so that multi-line chat text can be matched.
                string chat = string.Join("\n", Run("key Return", "type chatTMPInputField /players", "key Return", "show"));
                Assert.Contains("Server started", chat);
                Assert.Contains($"Client connected: {second.Client.LocalEndPoint}", chat);
                // The /players answer lists each client's address as the server sees it, which is
                // the client's local end point, in the order the clients connected.
                Assert.Contains($"/players\n{first.Client.LocalEndPoint}\n{second.Client.LocalEndPoint}", chat);
            }
            // With both clients closed, Save and Quit returns to the menu and the same server is
            // hosted again on the same port. The assertion below requires this second start to
            // report Server started within 5 seconds.
            Run("click SaveAndQuitOnClick", "click OpenMultiplayerMenuOnClick", "click UpdateSelectedServerOnClick Local", "click HostServerOnClick",
                "click UpdateSelectedWorldSaveOnClick Alpha", "click PlaySelectedWorldOnClick");
            Assert.True(SpinWait.SpinUntil(() => GameManager.gameState.ChatText?.Contains("Server started") == true, 5000));
        }
        finally
        {
            server.StopServer();
            // After the replay, a GameManager may hold a second server; ?. covers a scene that has
            // none.
            UnityEngine.Object.FindFirstObjectByType<GameManager>()?.GetServer()?.StopServer();
        }
    }

    [Fact]
    public void JoiningAServerGreetsIt()
    {
        // The test's own listener plays the server, on a port that the system picks.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Servers("Home", $"localhost:{((IPEndPoint)listener.LocalEndpoint).Port}");
        World("Alpha");
        string[] shown = PlayAlpha("click SaveAndQuitOnClick", "click OpenMultiplayerMenuOnClick", "click UpdateSelectedServerOnClick Home", "click JoinServerOnClick", "show");
        // The game's connection is already queued, so Accept returns it, and the first read on it
        // must be the greeting.
        using (TcpClient joined = listener.AcceptTcpClient())
            Assert.Equal("Hello, server!", Receive(joined));
        listener.Stop();
        Assert.Contains("GameManager", shown);
        // A reachable server leaves invalidServerPanel as Program built it: inactive.
        Assert.DoesNotContain("invalidServerPanel", shown);
        // F4 is held for two frames (the hold frame and the frame of show) but is down only in the
        // first, as Input.Press and EndFrame count them.
        Assert.Contains("playerMenu", Run("hold F4 2", "show"));
        Run("hold W 10", "wait 0.2", "click SaveAndQuitOnClick");
        // World wrote y 0; after holding W in a joined game and quitting, the save must still hold
        // 0.
        Assert.Equal(0, Saved<GameStateData>("WorldSaves/Alpha.json").players.Single().position.y);
    }

    [Fact]
    public void ChatAnswersCommandsAndHidesAfterThreeSeconds()
    {
        World("Alpha", 2);
        // wait 1 runs 50 frames of 0.02 s.
        string chat = string.Join("\n", PlayAlpha("key Return", "type chatTMPInputField /help", "key Return", "wait 1", "show"));
        Assert.Contains("chatPanelText: /help\n----- List of Commands -----\n/help\n/gamestate\n/chat\n/players", chat);
        chat = string.Join("\n", Run("key Return", "type chatTMPInputField /gamestate", "key Return", "show"));
        // No line break is expected between the position and Online Status.
        Assert.Contains("/gamestate\n----- Game State -----\nAda @ x: 1, y: 2, z: 0Online Status: True", chat);
        // After /gamestate, wait 2.9 (145 frames) keeps the chat panel up and a further wait 0.1
        // (5 frames) hides it, so the panel hides about 3 seconds after the last message.
        Assert.Contains("chatPanel", Run("wait 2.9", "show"));
        Assert.DoesNotContain("chatPanel", Run("wait 0.1", "show"));
        // After /chat, the shown lines must hold exactly two Game State headers.
        Assert.Equal(2, Run("key Return", "type chatTMPInputField /chat", "key Return", "show").Count(line => line.StartsWith("----- Game State")));
        // Engine.Call prints a script's exception to the console through Debug.LogError, so
        // capturing Console.Out shows whether /players threw in a game with no server.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        Run("key Return", "type chatTMPInputField /players", "key Return");
        Console.SetOut(console);
        Assert.DoesNotContain("Exception", log.ToString());
    }

    [Fact]
    public void InGameMenusToggleWithTheirKeys()
    {
        World("Alpha");
        // Tab, Escape and F3 are each pressed for one frame, and F4 is held for two.
        string[] shown = PlayAlpha("key Tab", "key Escape", "key F3", "hold F4 2", "show");
        Assert.Contains("inventoryMenu", shown);
        Assert.Contains("gameMenu", shown);
        Assert.Contains("debugMenu", shown);
        Assert.Contains("playerName: Player Name: Ada", shown);
        Assert.Contains("worldSave: World Save: Alpha", shown);
        // Only the form of the FPS line is checked, because its number is not fixed.
        Assert.Contains(shown, line => line.StartsWith("FPS: ") && line.EndsWith(" fps"));
        Assert.DoesNotContain("playerMenu", shown);
        // A second Tab closes the inventory.
        Assert.DoesNotContain("inventoryMenu", Run("key Tab", "show"));
    }

    [Fact]
    public void SaveAndQuitAndAutosaveWriteThePlayersPosition()
    {
        World("Alpha");
        // Holding D for 50 frames moves x from 1 to 6 at the 0.1 per frame seen above. wait 301
        // runs 15050 frames, and an autosave must write the save during them while the player is
        // still online.
        PlayAlpha("hold D 50", "wait 301");
        PlayerData autosaved = Saved<GameStateData>("WorldSaves/Alpha.json").players.Single();
        Assert.Equal((6.0, true), (Math.Round(autosaved.position.x, 2), autosaved.online));
        // Holding W for 50 frames takes y from 0 to 5; Save and Quit then writes that position and
        // marks the player offline.
        Assert.Contains("mainMenu", Run("hold W 50", "wait 1", "click SaveAndQuitOnClick", "show"));
        PlayerData saved = Saved<GameStateData>("WorldSaves/Alpha.json").players.Single();
        Assert.Equal((6.0, 5.0, false), (Math.Round(saved.position.x, 2), Math.Round(saved.position.y, 2), saved.online));
    }

    [Fact]
    public void MistakesShowTheirPanels()
    {
        World("Alpha");
        // Nothing listens on this port, so joining Home fails.
        Servers("Home", $"localhost:{FreePort()}");
        // A name of Player1 is rejected.
        Assert.Contains("invalidInputNamePanel", Run("type nameInputField Player1", "click UpdateNameConfigOnClick", "show"));
        Assert.DoesNotContain("invalidInputNamePanel", Run("click DeactivateInvalidNamePanelOnClick", "show"));
        // type with no text sets the field to an empty string, which is rejected too.
        Assert.Contains("invalidInputNamePanel", Run("type nameInputField", "click UpdateNameConfigOnClick", "show"));

        Assert.Contains("emptyPanel", Named("click OpenSingleplayerMenuOnClick", "click OpenCreateNewWorldMenuOnClick", "click CreateNewWorld", "show"));
        // Alpha already exists as a save.
        Assert.Contains("duplicatePanel", Run("click DeactivatePanelsOnClick", "type worldNameInputField Alpha", "click CreateNewWorld", "show"));
        // Editing Alpha without changing its name also counts as a duplicate.
        Assert.Contains("duplicatePanel", Run("click DeactivatePanelsOnClick", "click OpenSelectWorldMenuOnClick", "click UpdateSelectedWorldSaveOnClick Alpha",
            "click EditSelectedWorldOnClick", "click EditWorld", "show"));
        Assert.Contains("emptyPanel", Run("click DeactivatePanelsOnClick", "type editWorldNameInputField", "click EditWorld", "show"));
        // None of the failed creates or edits removed the Alpha save.
        Assert.True(File.Exists(AppData("WorldSaves/Alpha.json")));

        // A server with a name but no address is not added: the file still holds a single entry.
        Run("click OpenMultiplayerMenuOnClick", "click OpenAddServerMenuOnClick", "type serverNameInputField Club", "click AddServerOnClick");
        Assert.Single(Saved<ServerList>("ServerList.json").server_list);
        // Home exists already; the prefix tells this duplicatePanel apart from the one belonging
        // to SingleplayerMenuManager.
        Assert.Contains("MultiplayerMenuManager.duplicatePanel", Run("type serverNameInputField Home", "type serverAddressInputField localhost:7778", "click AddServerOnClick", "show"));
        Assert.DoesNotContain("MultiplayerMenuManager.duplicatePanel", Run("click DeactivateDuplicatePanelOnClick", "show"));

        Assert.Contains("invalidServerPanel", Run("click UpdateSelectedServerOnClick Home", "click JoinServerOnClick", "show"));
        // InvalidServerOnClick leads back to the main menu.
        Assert.Contains("mainMenu", Run("click InvalidServerOnClick", "show"));
    }
}
