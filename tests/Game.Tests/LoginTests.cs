using System.IO;
using UnityEngine;
using Xunit;

[Collection("Online")]
public class LoginTests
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
        using (var client = new Client())
        {
            var player = client.Register(name);
            Assert.Equal(name, player.username);
        }
        Assert.True(Directory.GetFiles(Path.Combine(servers.server.dataPath, "PlayerData")).Length > 0);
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
            Assert.True(client.Until(() => UnityEngine.Object.FindObjectsOfType<ShPlayer>().Length >= 2 && System.Linq.Enumerable.Any(UnityEngine.Object.FindObjectsOfType<ShPlayer>(), p => p.username == other)));
        }
    }
}
