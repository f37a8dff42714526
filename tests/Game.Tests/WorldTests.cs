using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using Xunit;

/// <summary>Vehicles, buildings, apartments, furniture and the vault, from the running client.</summary>
[Collection("Online")]
public class WorldTests
{
    readonly Servers servers;

    public WorldTests(Servers servers)
    {
        this.servers = servers;
    }

    // A new character's save on the server with these items, logged in with the in-process client
    ShPlayer Join(Client client, params (Func<ShManager, ShItem> item, int count)[] items)
    {
        var manager = client.manager;
        var selector = new SurrogateSelector();
        foreach (var type in new[] { typeof(Vector3), typeof(Quaternion) })
        {
            selector.AddSurrogate(type, new StreamingContext(StreamingContextStates.All),
                (ISerializationSurrogate)Activator.CreateInstance(typeof(ShManager).Assembly.GetType(type.Name + "SerializationSurrogate"), true));
        }
        var bytes = new List<byte>();
        foreach (var (item, count) in items)
        {
            bytes.AddRange(ShManager.NetworkOrder(BitConverter.GetBytes(item(manager).index)));
            bytes.AddRange(ShManager.NetworkOrder(BitConverter.GetBytes(count)));
        }
        string name = Client.NewName();
        var data = new PlayerData
        {
            saveVersion = manager.svManager.saveVersion, username = name, passhash = Animator.StringToHash("secret"),
            skinEntityIndex = manager.skinPrefabs[0].GetComponent<ShPlayer>().index, position = new Vector3(0, 0, 10), rotation = Quaternion.identity,
            myItems = bytes.ToArray(), wearables = new byte[0], offenses = new byte[0], equipableIndex = manager.hands.index,
        };
        string path = Path.Combine(servers.server.dataPath, "PlayerData", Animator.StringToHash(name) + ".dat");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var file = File.Create(path))
        {
            new BinaryFormatter { SurrogateSelector = selector }.Serialize(file, data);
        }
        var player = client.Login(name);
        Assert.True(client.Until(() => client.Menu<ServerInfoMenu>()), "no server info");
        client.Command("send ServerInfoMenu CloseMenu");
        return player;
    }

    static T Find<T>(Vector3 near) where T : ShEntity =>
        UnityEngine.Object.FindObjectsOfType<T>().Where(e => !(e is ShMovable m) || !m.ActiveController()).OrderBy(e => (e.GetPosition() - near).sqrMagnitude).First();

    static ShVehicle Car() => Find<ShVehicle>(new Vector3(15, 0, 0));

    [Fact]
    public void BuyDriveLockAndGetOut()
    {
        using (var client = new Client())
        {
            var player = Join(client, (m => m.money, 3000));
            var car = Car();
            client.Use(car, "Buy");
            Assert.True(client.Until(() => player.ownedTransports.Contains(car) && car.state == TransportState.Locked), "not bought");
            Assert.Equal(1000, player.MyMoneyCount());
            client.Use(car, "Unlock");
            Assert.True(client.Until(() => car.state == TransportState.Unlocked), "not unlocked");
            client.Use(car, "Drive");
            Assert.True(client.Until(() => player.curTransport == car && car.ActiveController() == player), "not driving" + servers.server.Output);
            client.Use(car, "Lock");
            Assert.True(client.Until(() => car.state == TransportState.Locked), "not locked");
            client.Use(car, "Get Out");
            Assert.True(client.Until(() => !player.curTransport && !car.ActiveController()), "still inside");
        }
    }

    [Fact]
    public void StealSirenAndRideAlong()
    {
        using (var client = new Client())
        {
            var player = Join(client, (m => m.lockpick, 1));
            var police = Find<ShEmergencyVehicle>(new Vector3(15, 0, 10));
            client.Use(police, "Steal");
            Assert.True(client.Until(() => police.ActiveController() == player && player.MyItemCount(client.manager.lockpick.index) == 0), "not stolen");
            Assert.True(client.Until(() => player.offenses.Any(o => o.GetCrimeIndex() == CrimeIndex.GrandTheftAuto)), "no crime");
            client.Use(police, "Siren On");
            Assert.True(client.Until(() => police.siren), "no siren");
            client.Use(police, "Siren Off");
            Assert.True(client.Until(() => !police.siren), "siren stays");
            client.Use(police, "Get Out");
            Assert.True(client.Until(() => !player.curTransport));
            client.Use(police, "Passenger");
            Assert.True(client.Until(() => player.curTransport == police && Array.IndexOf(police.riders, player) > 0), "not a passenger");
        }
    }
}

static class WorldUse
{
    /// <summary>Walks up to an entity, looks at it and picks one of its actions from the Use menu.</summary>
    public static void Use(this Client client, ShEntity target, string action)
    {
        var player = client.player;
        Assert.True(client.Until(() =>
        {
            // a part of it in sight: from inside a vehicle, its dashboard
            var eyes = player.originT.position;
            var part = target.GetComponentsInChildren<BoxCollider>().First(c => !c.bounds.Contains(eyes));
            player.originT.rotation = Quaternion.LookRotation(part.bounds.center - eyes);
            bool seen = player.clPlayer.highlightEntity == target;
            EngineLoop.Command(seen || player.curTransport ? "release W" : "hold W");
            return seen;
        }, 10), "can't see " + target.name + " at " + target.GetPosition() + target.GetComponent<Collider>().bounds + target.GetRotation().eulerAngles + " eye " + player.originT.position + " from " + player.GetPosition() + " hl " + player.clPlayer.highlightEntity + " lc " + client.clManager.lockedCursor + " in " + player.input + " ts " + player.clPlayer.typingState + " menu " + client.clManager.currentMenu + " cap " + player.IsCapable() + " v " + player.positionRB.velocity + " fwd " + player.originT.forward);
        client.Command("key Mouse2");
        Console.WriteLine("MENU " + action + ": " + string.Join(",", UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().Select(b => b.name)));
        client.Command("send " + action.Replace(" ", string.Empty) + " OnPointerClick");
    }
}
