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
            skinEntityIndex = manager.skinPrefabs[0].GetComponent<ShPlayer>().index, position = new Vector3(0, 0, -4), rotation = Quaternion.identity,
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

    // The entity of a kind nearest to a point, once the client has it; movables only when nobody drives them
    static T Find<T>(Client client, Vector3 near) where T : ShEntity
    {
        T[] found = null;
        Assert.True(client.Until(() => (found = UnityEngine.Object.FindObjectsOfType<T>().Where(e => !(e is ShMovable m) || !m.ActiveController()).ToArray()).Length > 0), "no " + typeof(T));
        return found.OrderBy(e => (e.GetPosition() - near).sqrMagnitude).First();
    }

    
    [Fact]
    public void BuyDriveLockAndGetOut()
    {
        using (var client = new Client())
        {
            var player = Join(client, (m => m.money, 3000));
            var car = Find<ShVehicle>(client, new Vector3(-8, 0, 6));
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
            var police = Find<ShEmergencyVehicle>(client, new Vector3(-12, 0, 6));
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

    [Fact]
    public void EnterAndExitABuilding()
    {
        using (var client = new Client())
        {
            var player = Join(client);
            var door = Find<ShApartment>(client, Vector3.zero);
            client.Use(door, "Preview");
            Assert.True(client.Until(() => player.GetPlaceIndex() == 1 && !player.IsOutside()), "not inside");
            client.Use(Find<ShExit>(client, player.GetPosition()), "Exit");
            Assert.True(client.Until(() => player.GetPlaceIndex() == 0 && player.Distance(door.spawnPoint.position) < 1), "not outside");
        }
    }

    [Fact]
    public void BuyEnterInviteKickOutAndSellAnApartment()
    {
        string guestName = Client.NewName();
        using (var guest = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            guest.Register(guestName);
            var player = Join(client, (m => m.money, 1500));
            var door = Find<ShApartment>(client, Vector3.zero);
            client.Use(door, "Buy");
            Assert.True(client.Until(() => player.ownedApartment == door && player.ownedPlace != null), "not bought");
            Assert.Equal(500, player.MyMoneyCount());
            ShPlayer other = null;
            Assert.True(client.Until(() => other = UnityEngine.Object.FindObjectsOfType<ShPlayer>().FirstOrDefault(p => p.username == guestName)), "no guest");
            client.Use(other, "Invite");
            Assert.True(guest.Shows("invited you in"), guest.Output);
            client.Use(door, "Enter");
            Assert.True(client.Until(() => player.InApartment() && other && other.GetPlace() == player.ownedPlace), "not both inside");
            client.Use(other, "Kick Out");
            Assert.True(client.Until(() => !other || other.IsOutside()), "guest stays");
            client.Use(Find<ShExit>(client, player.GetPosition()), "Exit");
            Assert.True(client.Until(() => player.IsOutside()), "owner stays");
            client.Use(door, "Sell");
            Assert.True(client.Until(() => player.MyMoneyCount() == 1500 && !player.ownedApartment && player.ownedPlace == null), "not sold");
        }
    }

    [Fact]
    public void BuyPlaceRepositionAndSellFurniture()
    {
        using (var client = new Client())
        {
            var player = Join(client, (m => m.money, 1150));
            var door = Find<ShApartment>(client, Vector3.zero);
            client.Use(door, "Buy");
            Assert.True(client.Until(() => player.ownedApartment == door), "no apartment");
            client.Use(door, "Enter");
            Assert.True(client.Until(() => player.InApartment()), "not inside");
            client.Use(player, "Furniture");
            ClItemButton button = null;
            Assert.True(client.Until(() => button = UnityEngine.Object.FindObjectsOfType<ClItemButton>().FirstOrDefault(b => b.itemInfo?.invItem.item is ShFurniture)), "no furniture");
            button.ShowActionMenu();
            client.Command("send Buy&Equip OnPointerClick");
            Assert.True(client.Until(() => player.curEquipable is ShFurniture && player.MyMoneyCount() == 0), "not bought");
            var placed = Place(client);
            client.Use(placed, "Reposition");
            Assert.True(client.Until(() => !placed && player.curEquipable is ShFurniture), "not in hand again");
            placed = Place(client);
            client.Use(placed, "Sell");
            Assert.True(client.Until(() => !placed && player.MyMoneyCount() == 150), "not sold");
        }
    }

    // Puts the furniture in hand on the floor ahead; the piece placed in the apartment
    ShFurniture Place(Client client)
    {
        var player = client.player;
        player.originT.rotation = Quaternion.Euler(45, 0, 0);
        client.Frames(10);
        Console.WriteLine("HIT " + ((ShUsable)player.curEquipable).HitCheck(out var hit) + hit.point + hit.collider + " use " + ((ShUsable)player.curEquipable).CanUse());
        client.Command("key Mouse0");
        ShFurniture placed = null;
        Assert.True(client.Until(() => (placed = UnityEngine.Object.FindObjectsOfType<ShFurniture>().FirstOrDefault(f => f.GetParent() == player.ownedPlace.transform))
            && !(player.curEquipable is ShFurniture)), "not placed " + string.Join("|", client.clManager.gameMessageBox.GetComponentsInChildren<UnityEngine.UI.Text>().Select(t => t.text)) + player.curEquipable + " sw " + player.switching + " mode " + player.mode + " st " + player.stance.functional + " lc " + client.clManager.lockedCursor + " menu " + client.clManager.currentMenu + " ts " + player.clPlayer.typingState + player.originT.position + player.originT.forward + " " + player.GetParent().position + string.Join("\n", servers.server.Output.Split('\n').Where(l => l.Contains("DBG") || l.Contains("xception"))));
        return placed;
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
            // a part of it in sight (from inside a vehicle, its dashboard); standing in it, a step back
            var eyes = player.originT.position;
            var part = target.GetComponentsInChildren<BoxCollider>().FirstOrDefault(c => !c.bounds.Contains(eyes));
            if (target == player)
            {
                player.originT.rotation = Quaternion.Euler(-80, 0, 0);
            }
            else if (part)
            {
                player.originT.rotation = Quaternion.LookRotation(part.bounds.center - eyes);
            }
            bool seen = player.clPlayer.highlightEntity == target;
            EngineLoop.Command(seen || player.curTransport ? "release W" : "hold " + (part ? "W" : "S"));
            EngineLoop.Command(part ? "release S" : "release W");
            return seen;
        }, 10), "can't see " + target.name + " at " + target.GetPosition() + target.GetComponent<Collider>().bounds + target.GetRotation().eulerAngles + " eye " + player.originT.position + " from " + player.GetPosition() + " hl " + player.clPlayer.highlightEntity + " lc " + client.clManager.lockedCursor + " in " + player.input + " ts " + player.clPlayer.typingState + " menu " + client.clManager.currentMenu + " cap " + player.IsCapable() + " v " + player.positionRB.velocity + " fwd " + player.originT.forward);
        client.Command("key Mouse2");
        Console.WriteLine("MENU " + action + ": " + string.Join(",", UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().Select(b => b.name)));
        client.Command("send " + action.Replace(" ", string.Empty) + " OnPointerClick");
    }
}
