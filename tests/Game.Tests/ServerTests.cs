/*
 * Drives the game's server, its master list and the login menus from an in-process client,
 * checking registration, player counts, ban, admin and whitelist files, gang salary, vote timing,
 * AI spawning, shop restocking, the clock and kicks. ServerSteps holds the shared steps: LogIn and
 * Registers type into the menus and wait until a player arrives or a failure text shows, WriteSave
 * puts a character file where the server reads it before login, and Edit appends lines to a server
 * file and returns a handle that puts the old text back. Tests that speed time up set it back to 1
 * in a finally block, because every later test on the same server sees the server's timescale.
 * WhitelistServer makes its file edits before it starts its own servers, and undoes them after
 * stopping those servers.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Steps of the login menu, and a server file changed for one test.</summary>
public static class ServerSteps
{
    /// <summary>Connects and confirms the login menu; true when the player arrives.</summary>
    public static bool LogIn(this Client client, string name, string password = "secret", string version = null)
    {
        // The login menu only shows once the server answers, so this wait fails the test outright
        // instead of returning false.
        client.clManager.ConnectToServer(client.manager.localHost);
        Assert.True(client.Until(() => client.Menu<LoginMenu>()), "no login menu");
        // A null version keeps the client's own; any other value is set before Confirm is sent.
        client.manager.version = version ?? client.manager.version;
        client.Command("type usernameField " + name);
        client.Command("type passwordField " + password);
        client.Command("send LoginMenu Confirm");
        // The && binds first, so the wait ends on a loaded player or on the failure text, within
        // 10 s; only an existing player makes the result true.
        return client.Until(() => client.player && client.clManager.loaded || Shown("Login failed"), 10f) && client.player;
    }

    /// <summary>Connects and confirms the register menu; true when the player arrives.</summary>
    public static bool Registers(this Client client, string name)
    {
        client.clManager.ConnectToServer(client.manager.localHost);
        Assert.True(client.Until(() => client.Menu<LoginMenu>()), "no login menu");
        // The register menu reuses the field names usernameField and passwordField that the login
        // menu has.
        client.Command("send LoginMenu Register");
        client.Command("type usernameField " + name);
        client.Command("type passwordField secret");
        client.Command("send RegisterMenu Confirm");
        return client.Until(() => client.player && client.clManager.loaded || Shown("Register failed"), 10f) && client.player;
    }

    /// <summary>Writes a character's save into the server's folder, as the server writes it.</summary>
    public static string WriteSave(string dataPath, ShManager manager, string name, Action<PlayerData> change = null)
    {
        // Vector3 and Quaternion need surrogates before BinaryFormatter can write them; each
        // surrogate type is looked up in the game's assembly by the type's name plus
        // "SerializationSurrogate", and the true argument allows a non-public constructor.
        var selector = new SurrogateSelector();
        foreach (var type in new[] { typeof(Vector3), typeof(Quaternion) })
        {
            selector.AddSurrogate(type, new StreamingContext(StreamingContextStates.All),
                (ISerializationSurrogate)Activator.CreateInstance(typeof(ShManager).Assembly.GetType(type.Name + "SerializationSurrogate"), true));
        }
        // Defaults for a fresh character: the server's own saveVersion, the hash of "secret" that
        // LogIn types by default, the first skin, a spot 10 m along z, empty item, wearable and
        // offense bytes, and hands equipped.
        var data = new PlayerData
        {
            saveVersion = manager.svManager.saveVersion, username = name, passhash = Animator.StringToHash("secret"),
            skinEntityIndex = manager.skinPrefabs[0].GetComponent<ShPlayer>().index, position = new Vector3(0, 0, 10), rotation = Quaternion.identity,
            myItems = new byte[0], wearables = new byte[0], offenses = new byte[0], equipableIndex = manager.hands.index,
        };
        // This runs after the defaults, so a test overrides only the fields it cares about.
        change?.Invoke(data);
        // The file is named by Animator.StringToHash of the name, the same hash used for the
        // password.
        string path = Path.Combine(dataPath, "PlayerData", Animator.StringToHash(name) + ".dat");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var file = File.Create(path))
        {
            new BinaryFormatter { SurrogateSelector = selector }.Serialize(file, data);
        }
        return path;
    }

    /// <summary>The admin's timescale menu, as the admin menu opens it.</summary>
    public static void Timescale(this Client client, float timescale)
    {
        // Typing into the input field and calling SendTimescale stands in for the clicks in the
        // admin menu.
        client.clManager.ShowTimescaleMenu();
        client.Menu<TimescaleMenu>().inputField.text = timescale.ToString();
        client.Menu<TimescaleMenu>().SendTimescale();
        // Waits up to 5 s for the new scale to reach this client, but does not fail when it never
        // does.
        client.Until(() => Time.timeScale == timescale, 5f);
    }

    /// <summary>
    /// Matches a whole text exactly, across every active UI Text in this process.
    /// </summary>
    public static bool Shown(string text) => UnityEngine.Object.FindObjectsOfType<Text>().Any(t => t.text == text);

    /// <summary>Whether the server lets a connection from this machine reach the login menu and stay.</summary>
    public static bool Admitted(this Client client)
    {
        client.clManager.ConnectToServer(client.manager.localHost);
        // A refused connection may show the login menu briefly or not at all, so this wait does
        // not fail the test.
        client.Until(() => client.Menu<LoginMenu>(), 5f);
        // The extra second lets a disconnect close a menu that appeared, so true means it was
        // still open.
        client.Run(1f);
        return client.Menu<LoginMenu>();
    }

    /// <summary>Adds lines to a file beside the server program until disposed.</summary>
    public static IDisposable Edit(string file, params string[] lines)
    {
        string path = Path.Combine(GameProcess.Folder, "server", file);
        // The old text is read before appending, and dispose writes it back whole, so anything the
        // server wrote to the file in between is lost too.
        string old = File.ReadAllText(path);
        // The leading newline keeps the first added line separate even when the file has no
        // newline at its end.
        File.AppendAllText(path, Environment.NewLine + string.Join(Environment.NewLine, lines) + Environment.NewLine);
        return new Restore(() => File.WriteAllText(path, old));
    }

    /// <summary>
    /// Runs its action on every Dispose call, so disposing twice writes the file twice.
    /// </summary>
    sealed class Restore : IDisposable
    {
        readonly System.Action action;
        public Restore(System.Action action) => this.action = action;
        public void Dispose() => action();
    }
}

/// <summary>
/// All tests here share one Servers fixture, so they meet the same server and master; names from
/// NewName keep their saves apart.
/// </summary>
public class ServerTests : IClassFixture<Servers>
{
    readonly Servers servers;

    public ServerTests(Servers servers)
    {
        this.servers = servers;
    }

    [Fact]
    public void ServerRegistersAndCountsPlayers()
    {
        Assert.Contains("Registered: Local Server at ::ffff:127.0.0.1, version 1.0, max 16", servers.master.Output);
        // the master's latest count, sent on a change every 5 s
        bool Counted(string count) => servers.master.Output.Split('\n').LastOrDefault(l => l.StartsWith("Players:")) == "Players: Local Server " + count;
        using (var client = new Client())
        {
            client.Register(Client.NewName());
            // Rises to 1 once this client's player is in.
            Assert.True(client.Until(() => Counted("1")), servers.master.Output);
        }
        // Once the client is disposed there is no client left to poll with, so Client.Wait checks
        // the master until it reports 0.
        Assert.True(Client.Wait(() => Counted("0")), servers.master.Output);
    }

    [Fact]
    public void BannedAddressIsRefused()
    {
        using (var client = new Client())
        {
            // The ban lasts only while this Edit is in place; the admission after it expects the
            // server to read the file again for each new connection.
            using (ServerSteps.Edit("bans.txt", "::ffff:127.0.0.1"))
            {
                // Refused: this client connects from the banned address.
                Assert.False(client.Admitted());
            }
        }
        using (var client = new Client())
        {
            Assert.True(client.Admitted());
        }
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("#", false)]
    public void AdminListGivesAdmin(string prefix, bool admin)
    {
        string name = Client.NewName();
        using (var client = new Client())
        using (ServerSteps.Edit("admins.txt", prefix + name))
        {
            Assert.Equal(admin, client.Register(name).admin);
        }
    }

    [Fact]
    public void GangMembersEarnSalary()
    {
        string name = Client.NewName();
        // Listing the name as admin is what lets this client change the timescale.
        using (ServerSteps.Edit("admins.txt", name))
        using (var client = new Client())
        {
            // The save is written before login, so the server loads the character with the red
            // gang's job.
            ServerSteps.WriteSave(servers.server.dataPath, client.manager, name, data => data.jobIndex = JobIndex.GangsterRed);
            Assert.True(client.LogIn(name));
            int money = client.player.MyMoneyCount();
            try
            {
                // a minute passes in 2 s; the red gang holds the one territory
                client.Timescale(30);
                // Expects one payment of exactly 10 within 10 s of real time.
                Assert.True(client.Until(() => client.player.MyMoneyCount() == money + 10, 10f), "money " + client.player.MyMoneyCount());
            }
            finally
            {
                client.Timescale(1);
            }
        }
    }

    [Fact]
    public void VoteStarterWaitsAMinute()
    {
        string name = Client.NewName();
        using (ServerSteps.Edit("admins.txt", name))
        using (var client = new Client())
        {
            client.Register(name);
            try
            {
                // the 10 s vote ends in 1 s, the starter's minute in 6 s
                client.Timescale(10);
                // The mission's vote is started from this client directly, without menus.
                client.manager.missions[0].StartVote();
                Assert.True(client.Until(() => client.clManager.votePanel), "no vote");
                // a vote that starts while the last one's panel shows takes the panel's place
                client.clManager.ShowVoteMenu(VoteIndex.Mission, 0);
                // One frame lets the second panel replace the first before the texts are counted.
                client.Frames(1);
                Assert.Single(UnityEngine.Object.FindObjectsOfType<Text>(), t => t.name == "voteText");
                Assert.True(client.Until(() => !client.clManager.votePanel), "vote stays");
                // The stopwatch measures real time from the end of the first vote until a second
                // one is accepted.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                int frame = 0;
                Assert.True(client.Until(() =>
                {
                    // A new start is tried every 30th frame; the server refuses each until the
                    // starter's minute is up.
                    if (++frame % 30 == 0)
                    {
                        client.manager.missions[0].StartVote();
                    }
                    return client.clManager.votePanel;
                }), "no second vote");
                // At timescale 10 the minute is 6 s from the first start, about 1 s of which went
                // on the first vote, so roughly 5 s remain; the 3 to 8 s range allows for the
                // loop's slack.
                Assert.InRange(clock.Elapsed.TotalSeconds, 3, 8);
            }
            finally
            {
                client.Timescale(1);
            }
        }
    }

    [Fact]
    public void AIPlayersAndVehiclesSpawnAroundPlayer()
    {
        // each spawn point rolls when a player comes near (here 100 m behind the spawn point, in sight of the roads),
        // so a few visits make a spawn certain; a driver seated before this client saw it has no curTransport here
        for (int visit = 0; visit < 3; visit++)
        {
            using (var client = new Client())
            {
                // Each visit logs in a new citizen 100 m behind the origin.
                client.Login(Characters.Save(servers, client.manager, JobIndex.Citizen, null, new Vector3(0, 0, -100)));
                var locals = client.clManager.localEntities;
                ShTransport driven = null;
                // driven is assigned inside the predicate so it can be used after the wait; the
                // check also needs a normal player who is not among any vehicle's riders, that is,
                // on foot.
                if (client.Until(() => (driven = locals.OfType<ShTransport>().FirstOrDefault(t => t.ActiveController())) && locals.OfType<ShPlayer>().Any(p => p != client.player
                    && p.playerType == PlayerType.Normal && !locals.OfType<ShTransport>().Any(t => System.Array.IndexOf(t.riders, p) >= 0)), 15f))
                {
                    // the server drives it along the road
                    Vector3 start = driven.GetPosition();
                    // Moving more than 5 m from where it was first seen shows the server is
                    // driving it.
                    Assert.True(client.Until(() => driven.Distance(start) > 5), "the driven vehicle stands");
                    // The first visit that sees both ends the test; otherwise the next visit
                    // brings a new client and new rolls.
                    return;
                }
            }
        }
        Assert.Fail("no driven vehicle and no one on foot");
    }

    [Fact]
    public void MerchantRestocks()
    {
        string name = Client.NewName();
        int food = 0, stock;
        // food is captured by this local function and only set after login, before the first call.
        int Stock(Client client)
        {
            // until nothing walks between: the action menu on what is ahead, its Shop button
            Assert.True(client.Until(() =>
            {
                var menu = client.Menu<EntityActionMenu>();
                // No menu yet: the right mouse key opens the action menu on what is ahead.
                if (!menu)
                {
                    client.Command("key Mouse2");
                }
                else if (GameObject.Find("Shop"))
                {
                    client.Command("send Shop OnPointerClick");
                }
                else
                {
                    // A menu without a Shop button belongs to something else, so it is closed and
                    // opened again.
                    client.clManager.DestroyActionMenu();
                }
                return client.Menu<ShoppingMenu>();
            }), "no shop");
            // Reads the count of food in the inventory of the entity this player is dealing with.
            return client.player.otherEntity.myItems[food].count;
        }
        using (ServerSteps.Edit("admins.txt", name))
        using (var client = new Client())
        {
            // facing the merchant, with money to buy
            var money = ShManager.NetworkOrder(BitConverter.GetBytes(client.manager.money.index)).Concat(ShManager.NetworkOrder(BitConverter.GetBytes(100000)));
            ServerSteps.WriteSave(servers.server.dataPath, client.manager, name, data => { data.position = new Vector3(4, 0, 0); data.myItems = money.ToArray(); });
            Assert.True(client.LogIn(name));
            // Closes the server info menu shown after login, before any action menu is opened.
            client.Command("send ServerInfoMenu CloseMenu");
            food = client.manager.consumables[0].index;
            stock = Stock(client);
            client.Menu<ShoppingMenu>().TakeAmount(food, 10);
            // The purchase counts once ten food are in this player's own inventory.
            Assert.True(client.Until(() => client.player.MyItemCount(food) == 10));
            client.Command("send ShoppingMenu CloseMenu");
            try
            {
                // a restock a minute, a minute in 2 s
                client.Timescale(30);
                // Three real seconds at timescale 30 are 90 s of game time.
                client.Run(3f);
            }
            finally
            {
                client.Timescale(1);
            }
        }
        // a new client: at timescale 30 this one's smoothing of bodies that moved overshoots them
        using (var client = new Client())
        {
            client.Login(name);
            client.Command("send ServerInfoMenu CloseMenu");
            // Ten were bought, so the stock must have come back by at least one but not all ten.
            Assert.InRange(Stock(client), stock - 9, stock - 1);
        }
    }

    [Fact]
    public void TimeOfDayReachesClient()
    {
        using (var client = new Client())
        {
            // the client's own clock starts at 0; the server's started at noon (720 s) and runs on
            client.manager.time = 0f;
            client.Register(Client.NewName());
            Assert.InRange(client.manager.time, 720f, 720f + (float)Environment.TickCount64);
        }
    }
}

/// <summary>A server of its own whose settings turn the whitelist on, with one listed name.</summary>
public sealed class WhitelistServer : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the settings edit is made first and
    /// the whitelist edit next, both before the servers start.
    /// </summary>
    public readonly string listed = Client.NewName();
    readonly IDisposable settings = ServerSteps.Edit("settings.txt", "ServerName = Listed Only", "Players = 3", "Whitelist = true");
    readonly IDisposable whitelist;
    public readonly Servers servers;

    public WhitelistServer()
    {
        whitelist = ServerSteps.Edit("whitelist.txt", listed);
        servers = new Servers();
    }

    public void Dispose()
    {
        // The servers stop before the files are restored, the reverse of the order they were set
        // up in.
        servers.Dispose();
        whitelist.Dispose();
        settings.Dispose();
    }
}

public class WhitelistTests : IClassFixture<WhitelistServer>
{
    readonly WhitelistServer server;

    public WhitelistTests(WhitelistServer server)
    {
        this.server = server;
    }

    [Fact]
    public void SettingsReachMaster()
    {
        // The master's line carries the new server name, the limit of 3 players and the whitelist
        // mark.
        Assert.Contains("Registered: Listed Only at ::ffff:127.0.0.1, version 1.0, max 3, whitelist", server.servers.master.Output);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OnlyListedNamesRegister(bool listed)
    {
        using (var client = new Client())
        {
            // Registers returns true only when a player arrives, so an unlisted name must end on
            // "Register failed".
            Assert.Equal(listed, client.Registers(listed ? server.listed : Client.NewName()));
        }
    }
}

/// <summary>
/// No fixture: this test starts its own Servers, so the kick block never reaches a server that
/// other tests use.
/// </summary>
public class KickTests
{
    [Fact]
    public void KickedAddressIsRefusedUntilTimeout()
    {
        string admin = Client.NewName(), other = Client.NewName();
        using (ServerSteps.Edit("admins.txt", admin))
        using (var servers = new Servers())
        using (var victim = GameProcess.ClientProcess())
        {
            // The victim is a separate client process on this machine, so it shares the address
            // the kick will block.
            victim.Register(other);
            using (var client = new Client())
            {
                client.Register(admin);
                // 600 s of kick block pass in 12 s
                client.Timescale(50);
                Assert.True(client.Until(() => UnityEngine.Object.FindObjectsOfType<ShPlayer>().Any(p => p.username == other)));
                // The ID is what the Kick packet names.
                int id = UnityEngine.Object.FindObjectsOfType<ShPlayer>().First(p => p.username == other).ID;
                // The kick is sent as a raw packet; only the admin listing makes the server accept
                // it.
                client.clManager.SendToServer(Channel.Reliable, (byte)Packets.Kick, id);
                Assert.True(client.Until(() => !UnityEngine.Object.FindObjectsOfType<ShPlayer>().Any(p => p.username == other)));
            }
            using (var client = new Client())
            {
                // Right after the kick this machine's address is refused.
                Assert.False(client.Admitted());
            }
            // Each try uses a new client; at timescale 50 the block should end in about 12 s,
            // inside the 30 s wait.
            Assert.True(Client.Wait(() =>
            {
                using (var client = new Client())
                {
                    return client.Admitted();
                }
            }, 30f));
        }
    }
}
