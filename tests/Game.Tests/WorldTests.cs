/*
 * Integration tests run an in-process client against the master and dedicated server that the
 * Servers fixture starts once for the class. Each test checks world interactions through the
 * client's own objects. Most tests save a fresh character straight into the server's saves with
 * just the money or items they need, log in with it, walk up to an entity, pick a Use-menu action
 * and wait frame by frame for the result. The theories send raw packets and check that nothing
 * changed. The flight and boat tests board a vehicle and hold keys until its position, pitch or
 * speed passes a bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Vehicles, buildings, apartments, furniture and the vault, from the running client.</summary>
public class WorldTests : IClassFixture<Servers>
{
    readonly Servers servers;

    public WorldTests(Servers servers)
    {
        this.servers = servers;
    }

    // A new character saved with these items, logged in with the in-process client
    ShPlayer Join(Client client, params (Func<ShManager, ShItem> item, int count)[] items)
    {
        // The character is a citizen with nothing in hand, since a null in-hand item makes the
        // save use the manager's hands item. Each item is passed as a function of the manager
        // because the in-process manager exists only once the Client is built, so the lambdas are
        // resolved here.
        string name = Characters.Save(servers, client.manager, JobIndex.Citizen, null, items.Select(i => (i.item(client.manager), i.count)).ToArray());
        var player = client.Login(name);
        // Login has already waited for this menu; closing it comes before the test moves on.
        Assert.True(client.Until(() => client.Menu<ServerInfoMenu>()), "no server info");
        client.Command("send ServerInfoMenu CloseMenu");
        return player;
    }

    // The entity of a kind nearest to a point, once the client has it; movables only when nobody drives them
    static T Find<T>(Client client, Vector3 near) where T : ShEntity
    {
        T[] found = null;
        // The filter runs again each frame, and found keeps the last non-empty result. Any movable
        // with an active controller is skipped. Entities that are not movables, such as doors and
        // vaults, always pass.
        Assert.True(client.Until(() => (found = UnityEngine.Object.FindObjectsOfType<T>().Where(e => !(e is ShMovable m) || !m.ActiveController()).ToArray()).Length > 0), "no " + typeof(T));
        // Squared distance sorts the same as distance. Near (-8, 0, 6), a car at (-8, 0, 6) comes
        // before one at (-12, 0, 6).
        return found.OrderBy(e => (e.GetPosition() - near).sqrMagnitude).First();
    }

    [Fact]
    public void BuyDriveLockGetOutAndRideAlong()
    {
        using (var client = new Client())
        {
            // The player starts with 3000 and the check after buying expects 1000 left, so the car
            // costs 2000.
            var player = Join(client, (m => m.money, 3000));
            var car = Find<ShVehicle>(client, new Vector3(-8, 0, 6));
            client.Use(car, "Buy");
            // The test expects a bought car to be locked at once, which is why Unlock comes before
            // Drive.
            Assert.True(client.Until(() => player.ownedTransports.Contains(car) && car.state == TransportState.Locked), "not bought");
            Assert.Equal(1000, player.MyMoneyCount());
            client.Use(car, "Unlock");
            Assert.True(client.Until(() => car.state == TransportState.Unlocked), "not unlocked");
            client.Use(car, "Drive");
            Assert.True(client.Until(() => player.curTransport == car && car.ActiveController() == player), "not driving");
            // The start is taken once the player is at the controls; holding W must then carry the
            // car more than 2 units.
            var start = car.GetPosition();
            client.Command("hold W");
            Assert.True(client.Until(() => car.Distance(start) > 2), "not moving");
            // Hold and release are separate commands, so W stays down until it is released here.
            client.Command("release W");
            client.Use(car, "Lock");
            Assert.True(client.Until(() => car.state == TransportState.Locked), "not locked");
            client.Use(car, "Get Out");
            // out where the server has the car, so it drove there too
            Assert.True(client.Until(() => !player.curTransport && !car.ActiveController() && player.Distance(car) < 3), "still inside");
            // This is the player's position in the car's local frame. An x beyond 1.5 on either
            // side means beside the car rather than within its width: -1.8 passes, while 0.4 does
            // not.
            Assert.True(client.Until(() => Mathf.Abs(car.transform.InverseTransformPoint(player.GetPosition()).x) > 1.5f), "inside the car's box");
            client.Use(car, "Passenger");
            // Being in the car at an index above 0 in riders means a seat other than the first.
            Assert.True(client.Until(() => player.curTransport == car && Array.IndexOf(car.riders, player) > 0), "not a passenger");
        }
    }

    // A car goes back on sale when its owner leaves, as ownership isn't saved
    [Fact]
    public void LeftOwnersCarForSaleAgain()
    {
        using (var client = new Client())
        {
            // 2000 covers the price that the first test derives for this car.
            var player = Join(client, (m => m.money, 2000));
            var car = Find<ShVehicle>(client, new Vector3(-8, 0, 6));
            client.Use(car, "Buy");
            Assert.True(client.Until(() => player.ownedTransports.Contains(car)), "not bought");
            // Leave disposes the client and waits for the server's save, so the second client
            // joins only after the first player is gone.
            Leave(client);
        }
        using (var client = new Client())
        {
            // This is a second character with no items; it only looks for the same car.
            Join(client);
            Assert.Equal(TransportState.ForSale, Find<ShVehicle>(client, new Vector3(-8, 0, 6)).state);
        }
    }

    [Fact]
    public void StealAndSiren()
    {
        using (var client = new Client())
        {
            // The player carries one lockpick, and the steal must use it up: the check below
            // expects a count of 0.
            var player = Join(client, (m => m.lockpick, 1));
            var police = Find<ShEmergencyVehicle>(client, new Vector3(-12, 0, 6));
            client.Use(police, "Steal");
            // Stealing puts the player straight at the controls, with no separate Drive.
            Assert.True(client.Until(() => police.ActiveController() == player && player.MyItemCount(client.manager.lockpick.index) == 0), "not stolen");
            // The crime is waited for on its own, as it may arrive in a later frame than the
            // control.
            Assert.True(client.Until(() => player.offenses.Any(o => o.GetCrimeIndex() == CrimeIndex.GrandTheftAuto)), "no crime");
            client.Use(police, "Siren On");
            Assert.True(client.Until(() => police.siren), "no siren");
            client.Use(police, "Siren Off");
            Assert.True(client.Until(() => !police.siren), "siren stays");
        }
    }

    [Fact]
    public void WreckAndRepairACar()
    {
        using (var client = new Client())
        {
            // The pistol is looked up before Join so the same object supplies both the gun and its
            // ammo item in the saved inventory.
            var pistol = (ShGun)PlayTests.Item(client, "Pistol");
            var player = Join(client, (m => pistol, 1), (m => pistol.ammoItem, 12), (m => m.toolkit, 1));
            var car = Find<ShVehicle>(client, new Vector3(-8, 0, 6));
            // With no action, this only walks up to the car and faces it, so the shots below hit
            // it.
            client.Use(car);
            // The equip request goes straight to the server rather than through a menu; the pistol
            // is already in the saved inventory.
            client.clManager.SendToServer(Channel.Reliable, (byte)Packets.TrySetEquipable, pistol.index);
            Assert.True(client.Until(() => player.curEquipable is ShGun), "no gun");
            Assert.True(client.Until(() =>
            {
                // There is one Mouse0 press each frame until the car is dead; the failure message
                // carries the health left.
                EngineLoop.Command("key Mouse0");
                return car.IsDead();
            }), "not wrecked " + car.health);
            client.Use(car, "Repair");
            // A count of 0 shows that the repair consumed the single toolkit.
            Assert.True(client.Until(() => !car.IsDead() && player.MyItemCount(client.manager.toolkit.index) == 0), "not repaired");
        }
    }

    [Fact]
    public void EnterAndExitABuilding()
    {
        using (var client = new Client())
        {
            var player = Join(client);
            // This is the apartment door nearest the origin.
            var door = Find<ShApartment>(client, Vector3.zero);
            client.Use(door, "Preview");
            // Preview leads to the place with index 1, and the exit leads back to index 0 outside.
            Assert.True(client.Until(() => player.GetPlaceIndex() == 1 && !player.IsOutside()), "not inside");
            // The exit is searched near the player inside, since the door found earlier is
            // outside.
            client.Use(Find<ShExit>(client, player.GetPosition()), "Exit");
            Assert.True(client.Until(() => player.GetPlaceIndex() == 0 && player.Distance(door.spawnPoint.position) < 1), "not outside");
        }
    }

    [Fact]
    public void BuyEnterInviteKickOutAndSellAnApartment()
    {
        // The guest is a separate client process driven through its console; registering it first
        // gives the owner someone to invite.
        string guestName = Client.NewName();
        using (var guest = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            guest.Register(guestName);
            var player = Join(client, (m => m.money, 1500));
            var door = Find<ShApartment>(client, Vector3.zero);
            client.Use(door, "Buy");
            Assert.True(client.Until(() => player.ownedApartment == door && player.ownedPlace != null), "not bought");
            // 1500 - 500 means the apartment costs 1000, which the sale at the end must return in
            // full, back to 1500.
            Assert.Equal(500, player.MyMoneyCount());
            ShPlayer other = null;
            // The guest appears on this client as an ShPlayer with its username; the assignment
            // inside the lambda keeps it for the later steps.
            Assert.True(client.Until(() => other = UnityEngine.Object.FindObjectsOfType<ShPlayer>().FirstOrDefault(p => p.username == guestName)), "no guest");
            client.Use(other, "Invite");
            // The invitation is read from the guest's screen text through its console.
            Assert.True(guest.Shows("invited you in"), guest.Output);
            client.Use(door, "Enter");
            // other is tested for existence first, as its object may be missing on this client in
            // a given frame.
            Assert.True(client.Until(() => player.InApartment() && other && other.GetPlace() == player.ownedPlace), "not both inside");
            client.Use(other, "Kick Out");
            // After the kick, the guest's object either is gone on this client or stands outside;
            // either case counts.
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
            // 1150 pays 1000 for the apartment plus 150 for one piece of furniture, leaving 0.
            var player = Join(client, (m => m.money, 1150));
            var door = Find<ShApartment>(client, Vector3.zero);
            client.Use(door, "Buy");
            Assert.True(client.Until(() => player.ownedApartment == door), "no apartment");
            client.Use(door, "Enter");
            Assert.True(client.Until(() => player.InApartment()), "not inside");
            // Using the player itself, which Use does by looking up, offers the Furniture action.
            client.Use(player, "Furniture");
            ClItemButton button = null;
            // The test takes the first item button whose item is furniture; its action menu then
            // offers Buy&Equip.
            Assert.True(client.Until(() => button = UnityEngine.Object.FindObjectsOfType<ClItemButton>().FirstOrDefault(b => b.itemInfo?.invItem.item is ShFurniture)), "no furniture");
            button.ShowActionMenu();
            client.Command("send Buy&Equip OnPointerClick");
            // Money at 0 with the piece in hand means it cost the remaining 150.
            Assert.True(client.Until(() => player.curEquipable is ShFurniture && player.MyMoneyCount() == 0), "not bought");
            var placed = Place(client);
            // Repositioning removes the placed piece and puts it back in hand; no money changes.
            client.Use(placed, "Reposition");
            Assert.True(client.Until(() => !placed && player.curEquipable is ShFurniture), "not in hand again");
            placed = Place(client);
            client.Use(placed, "Sell");
            // Selling removes the piece and returns 150, its full price.
            Assert.True(client.Until(() => !placed && player.MyMoneyCount() == 150), "not sold");
        }
    }

    // A bomb bought from the merchant opens the vault, and its money is taken
    [Fact]
    public void BombTheVault()
    {
        using (var client = new Client())
        {
            // 2000 pays for the bomb; the vault's money is later checked against whatever remains.
            var player = Join(client, (m => m.money, 2000));
            ShPlayer merchant = null;
            // The merchant is found by its player type, not by position.
            Assert.True(client.Until(() => merchant = UnityEngine.Object.FindObjectsOfType<ShPlayer>().FirstOrDefault(p => p.playerType == PlayerType.Merchant)), "no merchant");
            client.Use(merchant, "Shop");
            Assert.True(client.Until(() => client.Menu<ShoppingMenu>()), "no shop");
            PlayTests.Buy(client, client.manager.bomb, 1);
            // Escape closes the shop before the Use menu is opened on the vault.
            client.Command("key Escape");
            var vault = Find<ShVault>(client, Vector3.zero);
            client.Use(vault, "Plant Bomb");
            // ShVault.bomb is the state after planting, and the bomb must leave the inventory.
            Assert.True(client.Until(() => vault.vaultState == ShVault.bomb && player.MyItemCount(client.manager.bomb.index) == 0), "no bomb");
            Assert.True(client.Until(() => player.offenses.Any(o => o.GetCrimeIndex() == CrimeIndex.Demolition)), "no crime");
            client.Command("hold S"); // out of the blast
            // The player waits more than 13 units from the vault, then must still be alive once it
            // opens.
            Assert.True(client.Until(() => player.Distance(vault) > 13), "still near");
            client.Command("release S");
            Assert.True(client.Until(() => vault.vaultState == ShVault.open), "not open");
            Assert.False(player.IsDead());
            // The count before taking, so the check below measures only the 20000 taken.
            int money = player.MyMoneyCount();
            client.Use(vault, "View Items");
            Assert.True(client.Until(() => client.Menu<ViewMenu>()), "not viewed");
            // This takes 20000 of the money item through the vault's view menu.
            client.Menu<ViewMenu>().TakeAmount(client.manager.money.index, 20000);
            Assert.True(client.Until(() => player.MyMoneyCount() == money + 20000), "no money");
        }
    }

    // The server refuses what the client's menu would not offer: a for-sale car is neither driven,
    // locked nor repaired by a stranger, its lock isn't picked without a lockpick, it isn't bought
    // without the money; the vault takes no bomb the player hasn't got; furniture is bought, sold or
    // moved only in the own apartment
    [Theory]
    [InlineData(Packets.Drive)]
    [InlineData(Packets.SetTransport)]
    [InlineData(Packets.Repair)]
    [InlineData(Packets.StealTransport)]
    [InlineData(Packets.BuyEntity)]
    [InlineData(Packets.BombVault)]
    [InlineData(Packets.BuyFurniture)]
    [InlineData(Packets.RemoveEntity)]
    [InlineData(Packets.RepositionEntity)]
    public void RefusedWithoutTheRightOrTheItem(Packets packet)
    {
        using (var client = new Client())
        {
            // The player gets 200 money, far below the 2000 the car costs in the first test, and
            // one toolkit that a Repair could consume; both are checked unchanged at the end.
            var player = Join(client, (m => m.money, 200), (m => m.toolkit, 1));
            // The target is the vault for BombVault, the furniture nearest (20, 0, 4) for the
            // three furniture packets, and the car near (-8, 0, 6) for every other packet.
            ShEntity target = packet == Packets.BombVault ? Find<ShVault>(client, Vector3.zero)
                : packet == Packets.BuyFurniture || packet == Packets.RemoveEntity || packet == Packets.RepositionEntity ? Find<ShFurniture>(client, new Vector3(20, 0, 4))
                : Find<ShVehicle>(client, new Vector3(-8, 0, 6));
            var car = target as ShVehicle;
            // A non-vehicle target gets 0; the state is only compared when the target is a car.
            byte state = car ? car.state : (byte)0;
            // Walking up first puts the target in reach, so a refusal has to come from the missing
            // right or item rather than distance.
            client.Use(target);
            // BuyFurniture names an item by its index, while the others name an entity by ID. The
            // Locked state is an extra argument that Send passes on only for SetTransport.
            Send(client, target, packet, packet == Packets.BuyFurniture ? target.index : target.ID, TransportState.Locked);
            Assert.True(!car || car.state == state && !car.ActiveController() && !player.ownedTransports.Contains(car));
            Assert.True(!(target is ShVault vault) || vault.vaultState == ShVault.normal);
            // The target must still exist, and the player must still hold the hands item: nothing
            // was removed, equipped or driven.
            Assert.True(target && player.curEquipable.index == client.manager.hands.index);
            Assert.Equal(200, player.MyMoneyCount());
            Assert.Equal(1, player.MyItemCount(client.manager.toolkit.index));
            // A refused steal or bombing must not log a crime either.
            Assert.Empty(player.offenses);
        }
    }

    // Out of reach (further than placeDistance) a door lets nobody in and sells nothing
    [Theory]
    [InlineData(Packets.EnterPlace)]
    [InlineData(Packets.BuyEntity)]
    public void TooFarFromTheDoor(Packets packet)
    {
        using (var client = new Client())
        {
            var player = Join(client, (m => m.money, 1000));
            // The door at the origin and a police car near (-12, 0, 6); walking to the car leaves
            // the player far from the door, which the next assert checks against placeDistance.
            var door = Find<ShApartment>(client, Vector3.zero);
            var car = Find<ShEmergencyVehicle>(client, new Vector3(-12, 0, 6));
            client.Use(car);
            Assert.True(player.Distance(door) > client.manager.placeDistance, player.GetPosition().ToString());
            // The car, not the door, is queried for the value answer, so the answer arrives even
            // though the door is out of reach.
            Send(client, car, packet, door.ID);
            Assert.True(player.IsOutside() && !player.ownedApartment && player.MyMoneyCount() == 1000);
        }
    }

    // An apartment is saved with its owner: the next login owns it again, the money not refunded
    [Fact]
    public void ApartmentKeptOverLogins()
    {
        string name;
        using (var client = new Client())
        {
            // 1000 exactly buys the apartment and leaves 0; the username is kept for the login
            // after leaving.
            var player = Join(client, (m => m.money, 1000));
            name = player.username;
            var door = Find<ShApartment>(client, Vector3.zero);
            client.Use(door, "Buy");
            Assert.True(client.Until(() => player.ownedApartment == door), "not bought");
            Leave(client);
        }
        using (var client = new Client())
        {
            // This is the saved character again with no new items, so a count of 0 shows that
            // nothing was refunded.
            var player = client.Login(name);
            Assert.True(client.Until(() => player.ownedApartment && player.ownedPlace != null && player.MyMoneyCount() == 0), "not owned again");
        }
    }

    // A player who comes after an apartment was bought learns of its copy, so its sale (which
    // removes the copy on every client) leaves that client playing
    [Fact]
    public void LateComerSeesTheApartmentSold()
    {
        using (var late = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var player = Join(client, (m => m.money, 1000));
            var door = Find<ShApartment>(client, Vector3.zero);
            client.Use(door, "Buy");
            Assert.True(client.Until(() => player.ownedApartment == door), "not bought");
            // The late client registers only after the purchase, so it learns of the apartment's
            // copy on joining rather than at the moment of the sale.
            late.Register(Client.NewName());
            client.Use(door, "Sell");
            Assert.True(client.Until(() => !player.ownedApartment), "not sold");
            // T opens the chat input; the line sent after the sale must reach the late client's
            // screen, which shows that it still runs.
            client.Command("key T");
            client.Command("type inputField sold it");
            client.Command("key Return");
            Assert.True(late.Shows(player.username + ": sold it"), late.Output);
        }
    }

    // One apartment a player: a second purchase is refused with a message and costs nothing
    [Fact]
    public void SecondApartmentRefused()
    {
        using (var client = new Client())
        {
            // 2500 minus the apartment's 1000 leaves 1500, enough for a second one, so the refusal
            // has to come from the one-apartment rule.
            var player = Join(client, (m => m.money, 2500));
            var door = Find<ShApartment>(client, Vector3.zero);
            client.Use(door, "Buy");
            Assert.True(client.Until(() => player.ownedApartment == door), "not bought");
            // The second purchase is sent as a raw packet; the door itself is queried for the
            // answer.
            Send(client, door, Packets.BuyEntity, door.ID);
            Assert.Equal(1500, player.MyMoneyCount());
            // The refusal is looked for among all game messages on this client.
            Assert.Contains(Messages(client), m => m.Contains("sell your old apartment"));
        }
    }

    // Disconnects and waits until the server has saved the player that left
    void Leave(Client client)
    {
        // The save file is named by the username's Animator.StringToHash value under PlayerData in
        // the server's data folder.
        string save = System.IO.Path.Combine(servers.server.dataPath, "PlayerData", Animator.StringToHash(client.player.username) + ".dat");
        // For a file that does not exist yet, .NET returns a fixed early time, so a first write
        // also counts as newer.
        var written = System.IO.File.GetLastWriteTimeUtc(save);
        // Disposing disconnects the client; the wait below expects the server to write the save
        // after that.
        client.Dispose();
        Assert.True(Client.Wait(() => System.IO.File.GetLastWriteTimeUtc(save) > written), "not saved at leaving");
    }

    /// <summary>
    /// These are the texts of every Message under the client's game message box.
    /// </summary>
    static IEnumerable<string> Messages(Client client) => client.clManager.gameMessageBox.GetComponentsInChildren<Message>().Select(m => m.messageText.text);

    // Sends a packet as a modified client could, then the value of a near entity, and waits for that
    // answer: the server has handled the packet
    static void Send(Client client, ShEntity near, Packets packet, params object[] args)
    {
        // Messages already shown are noted first, so only answers that arrive afterwards count.
        var before = client.clManager.gameMessageBox.GetComponentsInChildren<Message>();
        // Only SetTransport takes two arguments, the ID and the state; other packets get the first
        // argument alone, and any extra arguments are dropped.
        client.clManager.SendToServer(Channel.Reliable, (byte)packet, packet == Packets.SetTransport ? args : args.Take(1).ToArray());
        client.clManager.SendToServer(Channel.Reliable, (byte)Packets.GetEntityValue, near.ID);
        // A new message starting with "Value" is the answer to the GetEntityValue query.
        Assert.True(client.Until(() => client.clManager.gameMessageBox.GetComponentsInChildren<Message>().Except(before).Any(m => m.messageText.text.StartsWith("Value"))), "no answer");
    }

    // Puts the furniture in hand on the floor ahead; the piece placed in the apartment
    static ShFurniture Place(Client client)
    {
        var player = client.player;
        ShFurniture placed = null;
        Assert.True(client.Until(() =>
        {
            // A pitch of 45 degrees faces the floor ahead; it is set again every frame.
            player.originT.rotation = Quaternion.Euler(45, 0, 0);
            EngineLoop.Command("key Mouse0"); // once the switch is done
            // The placed piece is recognised as furniture parented to the player's apartment
            // place.
            placed = UnityEngine.Object.FindObjectsOfType<ShFurniture>().FirstOrDefault(f => f.GetParent() == player.ownedPlace.transform);
            return placed && !(player.curEquipable is ShFurniture);
        }), "not placed");
        return placed;
    }

    // Holds the keys until the condition holds, then lets them go
    static void Hold(Client client, string keys, Func<bool> condition, string what)
    {
        // Keys are separated by spaces, so "LeftShift S" holds both.
        foreach (var key in keys.Split(' '))
        {
            client.Command("hold " + key);
        }
        // Frames run for up to 30 seconds, longer than the default 20.
        bool done = client.Until(condition, 30);
        // Keys are released before the assert, so a failed condition still leaves no key held.
        foreach (var key in keys.Split(' '))
        {
            client.Command("release " + key);
        }
        Assert.True(done, what);
    }

    // A new player walks left (A) past x to the vehicle of that kind nearest the point and takes its controls
    T Board<T>(Client client, Vector3 near, float x) where T : ShTransport
    {
        // Board calls Join itself, so each flying or sailing test starts with a fresh character
        // carrying nothing.
        var player = Join(client);
        var vehicle = Find<T>(client, near);
        // The player walks left with A until x drops below the bound, for example below -46 for
        // the airplane near -48; Use then walks the rest of the way.
        Hold(client, "A", () => player.GetPosition().x < x, "not there");
        client.Use(vehicle, "Drive");
        Assert.True(client.Until(() => vehicle.ActiveController() == player), "not at the controls");
        return vehicle;
    }

    /// <summary>
    /// Unity's x rotation is mapped to -180..180, so 350 becomes -10. Positive values mean nose
    /// down and negative values mean nose up.
    /// </summary>
    static float Pitch(ShEntity entity) => Mathf.DeltaAngle(0, entity.GetRotation().eulerAngles.x);

    /// <summary>
    /// This is the lowest world y of the vehicle's box; the landing checks want it within 0.01 of
    /// 0.
    /// </summary>
    static float Bottom(ShEntity entity) => entity.GetComponent<BoxCollider>().bounds.min.y;

    // Full thrust (LeftShift) rolls it, the nose lifted (S) it takes off; levelled (W) without thrust
    // it glides down to the ground and stops
    [Fact]
    public void FlyTheAirplane()
    {
        using (var client = new Client())
        {
            var plane = Board<ShAirplane>(client, new Vector3(-48, 0, 6), -46);
            // Thrust alone runs until the forward speed along z passes 10.
            Hold(client, "LeftShift", () => plane.positionRB.velocity.z > 10, "no speed");
            // S lifts the nose until the box bottom is more than 1 above 0.
            Hold(client, "LeftShift S", () => Bottom(plane) > 1, "not up");
            Hold(client, "LeftShift", () => plane.GetPosition().y > 3, "not climbing");
            // W runs until the pitch is above 0, with the nose at or below level.
            Hold(client, "LeftShift W", () => Pitch(plane) > 0, "not level");
            // With no key held, the plane gets up to 40 seconds to settle with a speed under 0.5.
            Assert.True(client.Until(() => Mathf.Abs(Bottom(plane)) < 0.01f && plane.positionRB.velocity.magnitude < 0.5f, 40), "not landed");
            Assert.True(plane.GetPosition().z > 100, "not far");
        }
    }

    // It climbs while LeftShift is held, moves tilted forward (W), stops tilted back (S) and sinks
    // to the ground when let go
    [Fact]
    public void FlyTheHelicopter()
    {
        using (var client = new Client())
        {
            var helo = Board<ShHelo>(client, new Vector3(-56, 0, 6), -54);
            var start = helo.GetPosition();
            Hold(client, "LeftShift", () => helo.GetPosition().y > 3, "not up");
            // The helicopter tilts forward until the nose is more than 5 degrees down.
            Hold(client, "LeftShift W", () => Pitch(helo) > 5, "not tilted");
            // It must move at least 5 units along z from where it started.
            Hold(client, "LeftShift", () => helo.GetPosition().z > start.z + 5, "not moved");
            // S alone, without thrust, tilts it back past level.
            Hold(client, "S", () => Pitch(helo) < 0, "not level");
            Assert.True(client.Until(() => Mathf.Abs(Bottom(helo)) < 0.01f && helo.positionRB.velocity.magnitude < 0.5f, 40), "not landed");
        }
    }

    // A rotor that strikes a roof straight above the helicopter is pushed down, not turned
    [Fact]
    public void RotorStrikeKicksTheHelicopterAway()
    {
        using (var client = new Client())
        {
            var helo = Board<ShHelo>(client, new Vector3(-56, 0, 6), -54);
            // A box collider is placed 3.5 units above the helicopter in the client's scene, as a
            // roof for the rotor to strike.
            var roof = new GameObject("Roof").AddComponent<BoxCollider>();
            roof.transform.position = helo.GetPosition() + new Vector3(0, 3.5f, 0);
            // This is the angle between the helicopter's up and world up, which is 0 when level.
            Func<float> tilt = () => Vector3.Angle(helo.GetPositionT().up, Vector3.up);
            // The wait ends when the helicopter rises past 1 or tilts over 5 degrees, so a turn
            // stops it at once and the assert below reports the rotation.
            Hold(client, "LeftShift", () => helo.GetPosition().y > 1 || tilt() > 5, "not up");
            Assert.True(tilt() < 5, "turned " + helo.GetRotation().eulerAngles);
        }
    }

    // From the row the player walks into the basin ahead and swims to the boat, which W drives and
    // A turns on the water
    [Fact]
    public void SailTheBoat()
    {
        using (var client = new Client())
        {
            // The point's y of -11 places the boat lower than the row the player starts from.
            var boat = Board<ShBoat>(client, new Vector3(-64, -11, 30), -63);
            var start = boat.GetPosition();
            Hold(client, "W", () => boat.Distance(start) > 10, "not sailing");
            // The yaw must fall below -30 in -180..180, where 320 becomes -40; A turns the boat
            // left while W drives it.
            Hold(client, "W A", () => Mathf.DeltaAngle(0, boat.GetRotation().eulerAngles.y) < -30, "not turned");
            // The boat's isUnderwater flag is expected to hold at the end.
            Assert.True(boat.isUnderwater);
        }
    }
}

/// <summary>
/// An extension method, so tests call it as client.Use.
/// </summary>
static class WorldUse
{
    /// <summary>Walks up to an entity and looks at it; then picks the action (if any) from the Use menu.</summary>
    public static void Use(this Client client, ShEntity target, string action = null)
    {
        var player = client.player;
        Assert.True(client.Until(() =>
        {
            // a part of it in sight (from inside a vehicle, its dashboard); standing in it, a step back
            var eyes = player.originT.position;
            // This is the first box of the target that does not contain the eyes; when every box
            // does, as when standing inside the target, part is null.
            var part = target.GetComponentsInChildren<BoxCollider>().FirstOrDefault(c => !c.bounds.Contains(eyes));
            if (target == player)
            {
                // For the player itself, the view is pitched to -80, nearly straight up.
                player.originT.rotation = Quaternion.Euler(-80, 0, 0);
            }
            else if (part)
            {
                // The view is aimed from the eyes at that box's centre.
                player.originT.rotation = Quaternion.LookRotation(part.bounds.center - eyes);
            }
            bool seen = player.clPlayer.highlightEntity == target;
            // The player walks forward with W toward a box in sight, or back with S when there is
            // none, until the target is highlighted; keys are released once it is seen or while in
            // a vehicle.
            EngineLoop.Command((seen || player.curTransport ? "release " : "hold ") + (part ? "W" : "S"));
            // The other key is released each frame, so W and S are never both held.
            EngineLoop.Command(part ? "release S" : "release W");
            return seen;
        }, 10), "can't see " + target.name + " from " + player.GetPosition());
        if (action != null)
        {
            // Mouse2 opens the Use menu; the action's button is named without spaces, so "Get Out"
            // becomes GetOut.
            client.Command("key Mouse2");
            client.Command("send " + action.Replace(" ", string.Empty) + " OnPointerClick");
        }
    }
}
