using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

// The programs listen on fixed ports (server 5557, master 5558, HTTP 5580): one collection at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A program of this build run as its own process: the master stand-in, a dedicated server or a
/// client, driven through its console and read through its output.
/// </summary>
public sealed class GameProcess : IDisposable
{
    public static readonly string Folder = Path.GetDirectoryName(typeof(ShManager).Assembly.Location);
    public readonly string dataPath = Directory.CreateTempSubdirectory("game").FullName;
    readonly Process process;
    readonly List<string> lines = new List<string>();

    public GameProcess(string assembly, string arguments)
    {
        var info = new ProcessStartInfo("dotnet", Path.Combine(Folder, assembly) + " " + arguments)
        {
            WorkingDirectory = dataPath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.Environment["PERSISTENT_DATA_PATH"] = dataPath;
        process = Process.Start(info);
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public static GameProcess Master() => new GameProcess("Master.dll", string.Empty);

    public static GameProcess Server(params string[] arguments) => new GameProcess("Game.dll", "-batchmode -nographics " + string.Join(" ", arguments));

    public static GameProcess ClientProcess() => new GameProcess("Game.dll", string.Empty);

    public bool HasExited => process.HasExited;

    public int Id => process.Id;

    public string Output
    {
        get { lock (lines) return string.Join("\n", lines); }
    }

    public void Send(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    /// <summary>Waits for a line of output that contains the text.</summary>
    public bool WaitFor(string text, float seconds = 20f)
    {
        return Client.Wait(() => { lock (lines) return lines.Any(l => l.Contains(text)); }, seconds);
    }

    /// <summary>Registers a character from the main menu through the console, as a person would.</summary>
    public void Register(string name, string password = "secret")
    {
        Assert.True(Shows("newsText"), Output);
        foreach (var line in new[] { "send MainMenu Multiplayer", "send ServersMenu Localhost", "send LoginMenu Register",
            "type usernameField " + name, "type passwordField " + password, "send RegisterMenu Confirm" })
        {
            Send(line);
            Thread.Sleep(line.Contains("Localhost") ? 1000 : 200);
        }
        Assert.True(Shows("healthText"), Output);
    }

    /// <summary>Asks for the screen until a text of that name is on it.</summary>
    public bool Shows(string text, float seconds = 20f)
    {
        return Client.Wait(() =>
        {
            Send("screen");
            Thread.Sleep(200);
            return Output.Contains(text);
        }, seconds);
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }
}

/// <summary>The master stand-in and a dedicated server, fresh for each test class that plays online.</summary>
public sealed class Servers : IDisposable
{
    public readonly GameProcess master = GameProcess.Master();
    public readonly GameProcess server;

    public Servers()
    {
        try
        {
            Assert.True(master.WaitFor("Master:"), master.Output);
            server = GameProcess.Server();
            Assert.True(master.WaitFor("Registered:"), master.Output + server.Output);
        }
        catch (Exception)
        {
            // a fixture that fails is not disposed: its programs would hold the ports for the next tests
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        server?.Dispose();
        master.Dispose();
    }
}

/// <summary>
/// A client run in this process from the host's scene, frame by frame, so a test reads its state.
/// </summary>
public sealed class Client : IDisposable
{
    static int count;
    public readonly ShManager manager;
    public readonly string dataPath;

    /// <summary>A client with its own new prefs folder, or the folder of an earlier client (a restart).</summary>
    public Client(string dataPath = null)
    {
        this.dataPath = dataPath ?? Directory.CreateTempSubdirectory("client").FullName;
        Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", this.dataPath);
        EngineLoop.Reset();
        EngineLoop.BuildScene = Scene.Build;
        EngineLoop.BuildScene();
        manager = UnityEngine.Object.FindObjectOfType<ShManager>();
        EngineLoop.Step();
    }

    public ClManager clManager => manager.clManager;

    public ShPlayer player => manager.clManager.myPlayer;

    public static string NewName() => "Tester" + Environment.ProcessId % 1000 + "x" + Interlocked.Increment(ref count);

    /// <summary>Waits in real time, for the network, until the condition holds.</summary>
    public static bool Wait(Func<bool> condition, float seconds = 20f)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
            {
                return false;
            }
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>Runs frames, about as fast as the real loop, until the condition holds.</summary>
    public bool Until(Func<bool> condition, float seconds = 20f)
    {
        return Wait(() =>
        {
            EngineLoop.Step();
            return condition();
        }, seconds);
    }

    /// <summary>Runs frames for that many seconds.</summary>
    public void Run(float seconds) => Until(() => false, seconds);

    public void Frames(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            EngineLoop.Step();
            Thread.Sleep(5);
        }
    }

    public void Command(string line)
    {
        EngineLoop.Command(line);
        EngineLoop.Step();
    }

    public T Menu<T>() where T : Component => UnityEngine.Object.FindObjectOfType<T>();

    /// <summary>Registers a new character on the server at this machine and waits for its player.</summary>
    public ShPlayer Register(string name, string password = "secret")
    {
        clManager.ConnectToServer(manager.localHost);
        Assert.True(Until(() => Menu<LoginMenu>()), "no login menu");
        Command("send LoginMenu Register");
        Command("type usernameField " + name);
        Command("type passwordField " + password);
        Command("send RegisterMenu Confirm");
        // the server info is the last of the login; the admin right comes before it
        Assert.True(Until(() => player && clManager.loaded && Menu<ServerInfoMenu>()), "no player after register");
        return player;
    }

    /// <summary>Logs in with a character registered before and waits for its player.</summary>
    public ShPlayer Login(string name, string password = "secret")
    {
        clManager.ConnectToServer(manager.localHost);
        Assert.True(Until(() => Menu<LoginMenu>()), "no login menu");
        Command("type usernameField " + name);
        Command("type passwordField " + password);
        Command("send LoginMenu Confirm");
        // the server refuses a character that it has not yet dropped at its last logout; the menu stays to try again
        Assert.True(Until(() =>
        {
            if (ServerSteps.Shown("Login failed"))
            {
                Command("send LoginMenu Confirm");
            }
            return player && clManager.loaded && Menu<ServerInfoMenu>();
        }), "no player after login");
        return player;
    }

    public void Dispose()
    {
        if (manager)
        {
            clManager.DisconnectSelf();
            EngineLoop.Step();
        }
        EngineLoop.Reset();
    }
}

/// <summary>Characters written straight into the server's saves, to log in with what a job needs.</summary>
public static class Characters
{
    /// <summary>Saves a new character at the origin with the job, the items and the one in hand; returns its name.</summary>
    public static string Save(Servers servers, ShManager manager, byte job, ShItem inHand, params (ShItem item, int count)[] items) =>
        Save(servers, manager, job, inHand, Vector3.zero, items);

    /// <summary>The same, at a position, facing ahead.</summary>
    public static string Save(Servers servers, ShManager manager, byte job, ShItem inHand, Vector3 position, params (ShItem item, int count)[] items)
    {
        string name = Client.NewName();
        ServerSteps.WriteSave(servers.server.dataPath, manager, name, data =>
        {
            data.jobIndex = job;
            data.position = position;
            data.myItems = items.SelectMany(i => ShManager.NetworkOrder(BitConverter.GetBytes(i.item.index)).Concat(ShManager.NetworkOrder(BitConverter.GetBytes(i.count)))).ToArray();
            data.equipableIndex = (inHand ?? manager.hands).index;
        });
        return name;
    }
}
