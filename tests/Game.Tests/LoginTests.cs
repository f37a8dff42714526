/*
 * Tests of registering and logging in against the shared servers fixture. Each test makes fresh
 * names, drives an in-process Client with console commands such as send, hold and release, and
 * checks what the client sees or what the server wrote under its data path. Disposing one Client
 * and logging in with a new one checks what the server kept between sessions. Where a second
 * player is needed, a separate game process is started and stays connected during the check.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class LoginTests : IClassFixture<Servers>
{
    readonly Servers servers;

    public LoginTests(Servers servers)
    {
        this.servers = servers;
    }

    [Fact]
    public void RegisterThenLogIn()
    {
        string name = Client.NewName();
        Vector3 position;
        using (var client = new Client())
        {
            Assert.Equal(name, client.Register(name).username);
            // The save file is named by Unity's string hash of the username, under the server's
            // PlayerData folder, so it must exist right after registering.
            Assert.True(File.Exists(Path.Combine(servers.server.dataPath, "PlayerData", Animator.StringToHash(name) + ".dat")));
            Vector3 start = client.player.GetPosition();
            client.Command("send ServerInfoMenu CloseMenu");
            client.Command("hold W");
            // Waits up to 5 seconds for the player to get more than one unit from where it
            // started.
            Assert.True(client.Until(() => (client.player.GetPosition() - start).magnitude > 1f, 5f), "did not move");
            client.Command("release W");
            // The short run after releasing W lets the player come to rest before the position is
            // recorded for the second session.
            client.Run(0.3f);
            position = client.player.GetPosition();
        }
        using (var client = new Client())
        {
            client.Login(name);
            // The second session must start within half a unit of where the first one stopped; the
            // message shows both positions.
            Assert.True((client.player.GetPosition() - position).magnitude < 0.5f, client.player.GetPosition() + " " + position);
        }
    }

    [Theory]
    [InlineData("password")]
    [InlineData("version")]
    [InlineData("logged in")]
    public void LoginFailsWithMessage(string fault)
    {
        string name = Client.NewName();
        // Only the logged-in case needs a game process that stays connected under the name during
        // the attempt. In the other cases the name is registered by a client that is disposed
        // before the attempt.
        using (var other = fault == "logged in" ? GameProcess.ClientProcess() : null)
        {
            if (other != null)
            {
                other.Register(name);
            }
            else
            {
                using (var first = new Client())
                {
                    first.Register(name);
                }
            }
            using (var client = new Client())
            {
                // Each case changes one thing: a wrong password, version 0.9, or a name still in
                // use by the other process. Otherwise the password is secret and the version
                // argument is null.
                Assert.False(client.LogIn(name, fault == "password" ? "wrong" : "secret", fault == "version" ? "0.9" : null));
                Assert.True(ServerSteps.Shown("Login failed"));
            }
        }
    }

    [Theory]
    [InlineData(2, false)]
    [InlineData(16, true)]
    [InlineData(17, false)]
    public void UsernameLengthIsLimited(int length, bool valid)
    {
        using (var client = new Client())
        {
            // A fresh name, padded with n or cut down to the length. The cases expect 2 and 17
            // characters to be refused and 16 to be accepted.
            Assert.Equal(valid, client.Registers(Client.NewName().PadRight(length, 'n').Substring(0, length)));
        }
    }

    [Fact]
    public void QuotesAndSpacesLeaveNames()
    {
        string name = Client.NewName();
        using (var client = new Client())
        {
            // The leading space and both quote characters are gone from the registered name, and
            // the plain name then logs in.
            Assert.Equal(name, client.Register(" \"" + name + "'").username);
        }
        using (var client = new Client())
        {
            client.Login(name);
        }
    }

    [Theory]
    [InlineData("1", true)]
    [InlineData("0", false)]
    [InlineData(null, false)]
    public void SaveOfOtherVersionIsDropped(string saveVersion, bool kept)
    {
        string name = Client.NewName();
        using (var client = new Client())
        {
            // For the null case, the written save is overwritten with text that is not a save, so
            // an unreadable file must be dropped too. Only save version 1 logs in and keeps the
            // file.
            string path = ServerSteps.WriteSave(servers.server.dataPath, client.manager, name, data => data.saveVersion = saveVersion);
            if (saveVersion == null)
            {
                File.WriteAllText(path, "not a save");
            }
            Assert.Equal(kept, client.LogIn(name));
            Assert.Equal(kept, File.Exists(path));
        }
    }

    [Fact]
    public void TwoPlayersSeeEachOther()
    {
        string other = Client.NewName();
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            process.Register(other);
            client.Register(Client.NewName());
            // Waits until at least two players exist and one of them has the name the other
            // process registered.
            Assert.True(client.Until(() => UnityEngine.Object.FindObjectsOfType<ShPlayer>().Length >= 2 && System.Linq.Enumerable.Any(UnityEngine.Object.FindObjectsOfType<ShPlayer>(), p => p.username == other)));
        }
    }
}
