/*
 * Tests of the client's menus against the shared servers: the main menu's version check and news,
 * settings and controls kept across a restart, the server browser, and the pause, function and
 * server info menus. A further test checks voice sent between two players. Helpers find UI Text
 * objects by name, and buttons by the text of one of their labels. The tests drive the menus
 * through console commands sent to the client. A second class runs singleplayer, which starts its
 * own server process; it finds that process through /proc to check that it quits when the player
 * leaves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The menus: main menu, settings, controls, server browser, pause and function menus, voice.</summary>
public class MenuTests : IClassFixture<Servers>
{
    readonly Servers servers;

    public MenuTests(Servers servers)
    {
        this.servers = servers;
    }

    /// <summary>
    /// Reads the text of the first child Text with that name. First throws when the component has
    /// no such child.
    /// </summary>
    static string Label(Component c, string name) => c.GetComponentsInChildren<Text>().First(t => t.name == name).text;

    /// <summary>
    /// Reads the text of any Text in the scene with that name, or gives null when there is none.
    /// </summary>
    static string Shown(string name) => UnityEngine.Object.FindObjectsOfType<Text>().FirstOrDefault(t => t.name == name)?.text;

    /// <summary>
    /// Finds the first button of type T whose named label reads the given text, or gives null.
    /// Label throws for a button that lacks that label.
    /// </summary>
    static T Button<T>(string name, string label) where T : ClButton => UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(b => Label(b, name) == label);

    [Theory]
    [InlineData("1.0", "v1.0")]
    [InlineData("0.9", "MUST UPGRADE")]
    public void MainMenuChecksVersionAndShowsNews(string version, string shown)
    {
        using (var client = new Client())
        {
            client.manager.version = version;
            client.clManager.StartMainMenu();
            // Waits for both texts at once: version 1.0 shows as v1.0, while 0.9 shows MUST
            // UPGRADE. The failure message shows what was there instead.
            Assert.True(client.Until(() => Shown("versionText") == shown && Shown("newsText") == "Welcome."), Shown("versionText") + " " + Shown("newsText"));
            // The old-version error text must appear for every version except 1.0, and only then.
            Assert.Equal(version != "1.0", UnityEngine.Object.FindObjectsOfType<Text>().Any(t => t.text.StartsWith("ERROR: Old Version")));
        }
    }

    // A sensitivity that doesn't parse is not saved, the rest is
    [Theory]
    [InlineData("5.5", 5.5f)]
    [InlineData("fast", 3f)]
    public void SettingsAndControlsAreKept(string typed, float kept)
    {
        string dataPath;
        using (var client = new Client())
        {
            // The data path is kept so that the second client reads the same stored settings.
            dataPath = client.dataPath;
            client.Command("send MainMenu Settings");
            // 'fast' doesn't parse, so the case expects 3, the sensitivity the client had before.
            client.Command("type hSensitivityField " + typed);
            client.Command("type volumeField 0.25");
            client.Command("send fogToggle OnPointerClick");
            // Opening the 1280 button's action menu and clicking SetResolution sets the screen
            // width. After that, the chosen button can no longer be pressed.
            Button<ClResolutionButton>("widthLabel", "1280").ShowActionMenu();
            client.Command("send SetResolution OnPointerClick");
            Assert.Equal(1280, Screen.width);
            Assert.False(Button<ClResolutionButton>("widthLabel", "1280").GetComponent<Button>().interactable);
            client.Command("send SettingsMenu Confirm");
            Assert.Equal(kept, client.manager.hSensitivity);
            client.Command("send MainMenu Controls");
            Button<ClControlButton>("functionLabel", "Jump").ShowActionMenu();
            client.Command("send Remap OnPointerClick");
            // Mouse0 is pressed before J, yet the Jump label must read J afterwards.
            client.Command("key Mouse0");
            client.Command("key J");
            Assert.Equal("J", Label(Button<ClControlButton>("functionLabel", "Jump"), "keyLabel"));
            client.Command("send ControlsMenu Confirm");
        }
        using (var client = new Client(dataPath))
        {
            // A new Client on the same data path must read back the sensitivity, volume, fog and
            // Jump key.
            Assert.Equal(kept, client.manager.hSensitivity);
            Assert.Equal(0.25f, AudioListener.volume);
            Assert.False(client.manager.mainCamera.fogComponent.enabled);
            Assert.Equal(KeyCode.J, client.manager.keyInput[(int)Key.Jump].key);
            client.Command("send MainMenu Controls");
            Assert.False(Button<ClControlButton>("functionLabel", "Fire").GetComponent<Button>().interactable);
            // Defaults puts Jump back on Space.
            client.Command("send ControlsMenu Defaults");
            Assert.Equal("Space", Label(Button<ClControlButton>("functionLabel", "Jump"), "keyLabel"));
        }
    }

    // NAME#2 is the second row of a list, not the first
    [Fact]
    public void ConsoleRemapsTheSecondControl()
    {
        using (var client = new Client())
        {
            client.Command("send MainMenu Controls");
            client.Command("send ControlButton#2 ShowActionMenu");
            client.Command("send Remap OnPointerClick");
            client.Command("key K");
            // The first control keeps Mouse0 and the second gets K, which shows that the click
            // reached the second row.
            Assert.Equal((KeyCode.Mouse0, KeyCode.K), (client.manager.keyInput[0].key, client.manager.keyInput[1].key));
        }
    }

    [Fact]
    public void ServerListShowsServerPingsAndJoins()
    {
        using (var client = new Client())
        {
            // Takes the player count the master server last printed for Local Server, which is the
            // text after the 22-character prefix. It uses 0 when no such line was printed.
            string players = servers.master.Output.Split('\n').LastOrDefault(l => l.StartsWith("Players: Local Server "))?.Substring(22) ?? "0";
            client.Command("send MainMenu Multiplayer");
            Assert.True(client.Until(() => Button<ClServerButton>("serverNameLabel", "Local Server")), servers.master.Output);
            var button = Button<ClServerButton>("serverNameLabel", "Local Server");
            Assert.Equal((players, "16"), (Label(button, "playersLabel"), Label(button, "maxLabel")));
            // The ping label must parse as an int from 0 to 2999.
            Assert.InRange(int.Parse(Label(button, "pingLabel")), 0, 2999);
            button.ShowActionMenu();
            client.Command("send JoinServer OnPointerClick");
            Assert.True(client.Until(() => client.Menu<LoginMenu>()), "no login menu");
        }
    }

    [Fact]
    public void PauseMenuSuicideAndDisconnect()
    {
        using (var client = new Client())
        {
            var player = client.Register(Client.NewName());
            Assert.True(client.Until(() => client.Menu<ServerInfoMenu>()), "no server info");
            // The first Escape closes the server info menu shown at login; the second opens the
            // pause menu.
            client.Command("key Escape");
            client.Command("key Escape");
            client.Command("send PauseMenu Settings");
            client.Command("send SettingsMenu Confirm");
            // in game, a closed menu gives the controls back instead of the main menu
            Assert.True(!client.Menu<MainMenu>() && client.clManager.lockedCursor, "not back in game");
            client.Command("key Escape");
            Assert.True(client.Menu<PauseMenu>(), "no pause menu");
            client.Command("send PauseMenu Suicide");
            // Suicide must leave the player dead. Disconnect must then lead to the main menu with
            // no HUD.
            Assert.True(client.Until(() => player.IsDead()), "alive");
            client.Command("send PauseMenu Disconnect");
            Assert.True(client.Until(() => client.Menu<MainMenu>() && !client.Menu<HUD>()), "not at the main menu");
        }
    }

    [Fact]
    public void FunctionKeysShowAndCloseFunctionMenu()
    {
        using (var client = new Client())
        {
            client.Register(Client.NewName());
            client.Command("key F1");
            // The null-conditional with == true makes a missing functionText count as not yet
            // shown. F1 shows the keys, F2 shows the status, and pressing F2 again closes the
            // function menu.
            Assert.True(client.Until(() => Shown("functionText")?.StartsWith("F1: Keys") == true), "no keys");
            client.Command("key F2");
            Assert.True(client.Until(() => Shown("functionText")?.StartsWith("Job: Citizen") == true), "no status");
            client.Command("key F2");
            Assert.True(client.Until(() => !client.clManager.currentFunctionMenu), "not closed");
        }
    }

    [Fact]
    public void F4ClosesFunctionMenuAndShowsServerInfo()
    {
        using (var client = new Client())
        {
            client.Register(Client.NewName());
            Assert.True(client.Until(() => client.Menu<ServerInfoMenu>()), "no server info at start");
            client.Command("key Escape");
            // Escape closes the server info menu shown at login, checked at once.
            Assert.False(client.Menu<ServerInfoMenu>());
            client.Command("key F1");
            Assert.True(client.Until(() => client.clManager.currentFunctionMenu), "no function menu");
            client.Command("key F4");
            // F4 must both close the open function menu and show the server info.
            Assert.True(client.Until(() => client.Menu<ServerInfoMenu>() && !client.clManager.currentFunctionMenu), "no server info");
        }
    }

    [Fact]
    public void VoiceOfAnotherPlayerIsHeard()
    {
        string other = Client.NewName();
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            process.Register(other);
            client.Register(Client.NewName());
            ShPlayer talker = null;
            // The assignment inside the wait keeps the found player in talker, so its audio
            // sources can be read afterwards.
            Assert.True(client.Until(() => talker = UnityEngine.Object.FindObjectsOfType<ShPlayer>().FirstOrDefault(p => p.username == other)), "no other player");
            Assert.True(process.Shows("infoText"), process.Output);
            process.Send("key Escape");
            process.Send("hold V");
            AudioSource voice = null;
            // Waits for an AudioSource on the talker whose clip is named Voice, and keeps it in
            // voice.
            Assert.True(client.Until(() => voice = talker.GetComponents<AudioSource>().FirstOrDefault(a => a.clip && a.clip.name == "Voice")), process.Output);
            var samples = new float[voice.clip.samples];
            voice.clip.GetData(samples, 0);
            // The clip must be exactly the client's sampleSize long, and some sample must exceed
            // 0.05 in magnitude, so the clip is not silent.
            Assert.Equal(client.clManager.sampleSize, samples.Length);
            Assert.True(samples.Max(Math.Abs) > 0.05f, "silent voice");
        }
    }
}

/// <summary>Singleplayer starts its own server on the game's port, so it runs without the shared servers.</summary>
public class SingleplayerTests
{
    // Processes this test process started with the singleplayer argument
    static Process[] LocalServers() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(id =>
    {
        // Directories in /proc that are not processes have no stat file, and a process may end
        // while it is read. Either case throws and is skipped.
        try
        {
            string stat = File.ReadAllText("/proc/" + id + "/stat");
            // The command name in stat is in parentheses and may contain spaces, so fields are
            // counted from two characters after the last ')'. Index 0 is the state and index 1 is
            // the parent pid, which must be this test process.
            return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == Environment.ProcessId.ToString() && File.ReadAllText("/proc/" + id + "/cmdline").Contains("-singleplayer");
        }
        catch (Exception)
        {
            return false;
        }
    }).Select(id => Process.GetProcessById(int.Parse(id))).ToArray();

    [Fact]
    public void SingleplayerStartsLocalServerThatQuitsWhenLeft()
    {
        try
        {
            using (var client = new Client())
            {
                // a file left by an earlier server must not make the client connect too soon
                File.WriteAllText(client.manager.serverTempFile, string.Empty);
                client.Command("send MainMenu Singleplayer");
                // Exactly one local server must be running right after Singleplayer is sent.
                Assert.Single(LocalServers());
                // The local server gets up to 30 seconds before the login menu appears.
                Assert.True(client.Until(() => client.Menu<LoginMenu>(), 30), "no login menu");
                client.Command("send LoginMenu Register");
                client.Command("type usernameField " + Client.NewName());
                client.Command("send RegisterMenu Confirm");
                Assert.True(client.Until(() => client.player && client.clManager.loaded), "no player");
            }
            // Once the client is disposed, the local server must exit within 30 seconds.
            if (!Client.Wait(() => LocalServers().Length == 0, 30))
            {
                // its sockets, asked for only when it stays
                Assert.Fail("server still running\n" + Process.Start(new ProcessStartInfo("ss", "-tan") { RedirectStandardOutput = true }).StandardOutput.ReadToEnd());
            }
        }
        finally
        {
            // Any server still running is killed even when the test fails, so none is left behind.
            foreach (var server in LocalServers())
            {
                server.Kill();
            }
        }
    }
}
