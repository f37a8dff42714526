using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

/// <summary>Jobs between two players: the in-process client meets a client process.</summary>
public class SocialTests : IClassFixture<Servers>
{
    readonly Servers servers;

    public SocialTests(Servers servers)
    {
        this.servers = servers;
    }

    // The process registers (or logs in as a saved character), the client registers (or joins as
    // given); both close the server's info. Returns the other player as this client sees it
    internal static ShPlayer Pair(Client client, GameProcess process, string name, System.Action join = null, bool saved = false)
    {
        // A saved character starts in the process's main menu, where newsText shows, and logs in
        // through the server list with the password "secret".
        if (saved)
        {
            Assert.True(process.Shows("newsText"), process.Output);
            // The empty line sends nothing useful; it only adds one more pause.
            Send(process, "send MainMenu Multiplayer", "send ServersMenu Localhost", "" /* the server list loads */, "type usernameField " + name, "type passwordField secret", "send LoginMenu Confirm");
            // healthText showing means the process is in the game.
            Assert.True(process.Shows("healthText"), process.Output);
        }
        else
        {
            process.Register(name);
        }
        (join ?? (() => client.Register(Client.NewName())))();
        Assert.True(client.Until(() => client.Menu<ServerInfoMenu>()), "no server info");
        // Both clients close the server info menu the server opens on joining, the process first.
        Send(process, "send ServerInfoMenu CloseMenu");
        client.Command("send ServerInfoMenu CloseMenu");
        return Find(client, name);
    }

    internal static ShPlayer Find(Client client, string name)
    {
        ShPlayer found = null;
        // found is assigned inside the predicate; Unity's object test makes a missing or destroyed
        // player count as false.
        Assert.True(client.Until(() => found = Object.FindObjectsOfType<ShPlayer>().FirstOrDefault(p => p.username == name)), "no " + name);
        return found;
    }

    // Turns the own player towards a point, as the mouse would
    static void Face(Client client, Vector3 point)
    {
        var direction = point - client.player.GetPosition();
        // Zeroing the height keeps the turn to yaw only, so the body stays upright.
        direction.y = 0;
        client.player.transform.rotation = Quaternion.LookRotation(direction);
        // Resetting the view's local rotation makes the look follow the body's new facing.
        client.player.originT.localRotation = Quaternion.identity;
    }

    // The other steps back (key S) from the spawn, where other tests leave things; this player
    // walks (key W) to stand in front of it, face to face
    static void Meet(Client client, GameProcess process, ShPlayer other)
    {
        Send(process, "hold S");
        // Waits up to 3 s for the other to pass z = -3, without failing if it does not.
        client.Until(() => other.GetPosition().z < -3, 3);
        Send(process, "release S");
        // still in place, in this client's smoothed view of its facing, and at the place last
        // reported (a body that slid past it is put back within 5 s)
        var last = other.GetPosition();
        var turn = other.GetRotation();
        Assert.True(client.Until(() =>
        {
            // Each pass runs 10 frames and compares against the previous pass, so still means no
            // movement over those frames.
            client.Frames(10);
            bool still = Vector3.Distance(last, other.GetPosition()) < 0.01f && Quaternion.Angle(turn, other.GetRotation()) < 0.5f
                && Vector3.Distance(other.GetPosition(), other.clPhysical.latestState.position) < 0.1f;
            // last and turn are updated on every pass, so the next pass compares against this one.
            last = other.GetPosition();
            turn = other.GetRotation();
            return still;
        }), "not still: " + last + " " + other.stance.index + "\n" + process.Output);
        // Recomputed on every call, so it follows the other if it shifts.
        Vector3 Spot() => other.GetPosition() + other.transform.forward * 1.5f;
        client.Command("hold W");
        bool there = client.Until(() =>
        {
            // Turning on every poll steers the walk onto the spot; within 0.4 m counts as there.
            Face(client, Spot());
            return client.player.Distance(Spot()) < 0.4f;
        });
        client.Command("release W");
        Assert.True(there, "at " + client.player.GetPosition() + " not " + Spot());
        Face(client, other.GetPosition());
        // Twenty frames let the new facing reach the server before the caller acts.
        client.Frames(20);
    }

    // Picks an action on the entity in sight from the Use menu, opened again while it lacks the
    // action: what is in sight may change in a frame
    internal static void Act(Client client, string action)
    {
        // Button objects are named by the action without spaces, so "View Crimes" is looked for as
        // "ViewCrimes".
        string button = action.Replace(" ", "");
        Assert.True(client.Until(() =>
        {
            if (!GameObject.Find(button))
            {
                // Any open menu is closed first, so the right mouse key opens a fresh one on what
                // is now in sight.
                client.clManager.DestroyActionMenu();
                client.Command("key Mouse2");
            }
            return GameObject.Find(button);
        }, 10), "no " + action);
        client.Command("send " + button + " OnPointerClick");
    }

    internal static bool Shows(Client client, string text, float seconds = 20f) =>
        client.Until(() => Object.FindObjectsOfType<Message>().Any(m => m.messageText.text.Contains(text)), seconds);

    internal static void Send(GameProcess process, params string[] lines)
    {
        foreach (var line in lines)
        {
            process.Send(line);
            // Each line gets 300 ms before the next, so the process can act on it first.
            Thread.Sleep(300);
        }
    }

    // Opens a trade between the two, face to face
    static TradeMenu Trade(Client client, GameProcess process)
    {
        Act(client, "Trade");
        // The process opens its own menu on this player and clicks Trade to answer the request.
        Send(process, "key Mouse2", "send Trade OnPointerClick");
        Assert.True(client.Until(() => client.clManager.currentMenu is TradeMenu), "no trade\n" + process.Output);
        return (TradeMenu)client.clManager.currentMenu;
    }

    // The other punches this player until it lands (an assault); a hit may knock it down a while
    static void Punch(Client client, GameProcess process)
    {
        // Health is taken before punching, so any loss counts as a landed hit.
        float health = client.player.health;
        Assert.True(client.Until(() =>
        {
            // A new punch on every poll until one lands.
            Send(process, "key Mouse0");
            return client.player.health < health;
        }), "not hit\n" + process.Output);
        // Waits up to 30 s for the player to get up before the caller acts again.
        Assert.True(client.Until(() => client.player.stance.functional, 30), "still down");
    }

    [Fact]
    public void TradeSwapsOffers()
    {
        string name = Client.NewName();
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var other = Pair(client, process, name);
            Meet(client, process, other);
            var menu = Trade(client, process);
            // This client offers 100 of its 1000.
            menu.GiveAmount(client.manager.money.index, 100);
            // the other offers one from its own inventory's money button
            Send(process, "send 0 ShowActionMenu", "send RemoveOne OnPointerClick", "send TradeMenu ConfirmTrade");
            client.Command("send TradeMenu ConfirmTrade");
            // Both confirm, then both finalize, the process first each time.
            Send(process, "send TradeMenu FinalizeTrade");
            client.Command("send TradeMenu FinalizeTrade");
            // 1000 - 100 + 1 = 901 once the offers are swapped and the menu closes.
            Assert.True(client.Until(() => !client.clManager.currentMenu && client.player.MyMoneyCount() == 901), "no swap");
            Assert.True(Shows(client, "Trade Complete"));
        }
    }

    [Fact]
    public void PoliceTicketsArrestsTestsFreesAndJails()
    {
        string name = Client.NewName();
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var m = client.manager;
            // This client logs in as police with handcuffs, passed as the equipable and as two
            // items; the process registers as a citizen.
            var other = Pair(client, process, name, () => client.Login(Characters.Save(servers, m, JobIndex.Police, m.handcuffs, (m.handcuffs, 2))));
            Meet(client, process, other);
            bool Crimes()
            {
                // Up to five tries, each closing a stale crime menu and opening View Crimes again,
                // waiting 4 s for the menu and at least one offense on the other.
                for (int i = 0; i < 5; i++)
                {
                    client.Command("send CrimeMenu CloseMenu");
                    Act(client, "View Crimes");
                    if (client.Until(() => client.Menu<CrimeMenu>() && other.offenses.Count > 0, 4))
                    {
                        return true;
                    }
                }
                return false;
            }
            // The process's punch gives it an assault for this client to see.
            Punch(client, process);
            Assert.True(Crimes(), "no assault");
            // The fine is summed before the ticket clears the offenses.
            int fine = other.offenses.Sum(o => o.GetCrime().fine);
            client.Command("send CrimeMenu OfferTicket");
            // The check expects this client's money to be exactly the paid fine and the offenses
            // cleared.
            Assert.True(client.Until(() => client.player.MyMoneyCount() == fine && other.offenses.Count == 0), "no ticket");
            client.Command("send CrimeMenu CloseMenu");
            // presses until the server has cuffed the other: on a busy machine one press may miss
            bool Cuff() => client.Until(() =>
            {
                client.Command("key Mouse0");
                return other.IsHandcuffed();
            });
            // A second punch gives the other a fresh offense after the ticket cleared the first.
            Punch(client, process);
            Assert.True(Cuff(), "not cuffed");
            Act(client, "Drug Test");
            Assert.True(Shows(client, name + " tested negative"));
            Act(client, "Free");
            Assert.True(client.Until(() => !other.IsHandcuffed()), "not freed");
            Assert.True(Cuff(), "not cuffed again");
            Assert.True(Crimes(), "no second assault");
            client.Command("send CrimeMenu CloseMenu");
            Act(client, "Place In Jail");
            // A 1 s look for the refusal message, before the job is checked.
            Assert.False(Shows(client, "has no crimes", 1));
            Assert.True(client.Until(() => other.job.jobIndex == JobIndex.Prisoner), "not jailed");
            // Jailing adds money on top of what the ticket brought.
            Assert.True(client.player.MyMoneyCount() > fine);
        }
    }

    [Fact]
    public void HandsUpRestrainSearchAndRob()
    {
        string name = Client.NewName();
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var m = client.manager;
            var pistol = m.entityArray.OfType<ShGun>().First();
            // The process registers as a citizen; this client holds a pistol, one pistol item and
            // 12 rounds of its ammo.
            var other = Pair(client, process, name, () => client.Login(Characters.Save(servers, m, JobIndex.Citizen, pistol, (pistol, 1), (pistol.ammoItem, 12))));
            Meet(client, process, other);
            Act(client, "Hands Up");
            Assert.True(process.Shows("Hands up!"), process.Output);
            // The test expects key Alpha6 to make the process equip surrender.
            Send(process, "key Alpha6");
            Assert.True(client.Until(() => other.curEquipable.index == m.surrender.index), "no surrender");
            Act(client, "Restrain");
            Assert.True(client.Until(() => other.IsRestrained()), "not restrained");
            Act(client, "Search");
            Assert.True(client.Until(() => client.Menu<SearchingMenu>()), "no search");
            // Takes 100 of the restrained player's money through the search menu.
            client.Menu<SearchingMenu>().TakeAmount(m.money.index, 100);
            // Robbing puts a Robbery offense on this client.
            Assert.True(client.Until(() => client.player.MyMoneyCount() == 100 && client.player.offenses.Any(o => o.GetCrimeIndex() == CrimeIndex.Robbery)), "not robbed");
        }
    }

    [Fact]
    public void RobASafe()
    {
        using (var client = new Client())
        {
            var m = client.manager;
            client.Login(Characters.Save(servers, m, JobIndex.Citizen, null));
            Assert.True(client.Until(() => client.Menu<ServerInfoMenu>()), "no server info");
            client.Command("send ServerInfoMenu CloseMenu");
            ShApartment door = null;
            // Any apartment door will do; Preview takes the player inside.
            Assert.True(client.Until(() => door = Object.FindObjectOfType<ShApartment>()), "no door");
            client.Use(door, "Preview");
            Assert.True(client.Until(() => !client.player.IsOutside()), "not inside");
            ShSafe safe = null;
            Assert.True(client.Until(() => safe = Object.FindObjectOfType<ShSafe>()), "no safe");
            client.Use(safe, "Rob");
            Assert.True(client.Until(() => client.Menu<SearchingMenu>()), "no safe");
            client.Menu<SearchingMenu>().TakeAmount(m.money.index, 500);
            // Taking 500 from the safe puts a GrandLarceny offense on this client.
            Assert.True(client.Until(() => client.player.MyMoneyCount() == 500 && client.player.offenses.Any(o => o.GetCrimeIndex() == CrimeIndex.GrandLarceny)), "not robbed");
        }
    }

    /// <summary>
    /// The UI type is fully named because this method is called Text; the match is exact.
    /// </summary>
    static bool Text(string text) => Object.FindObjectsOfType<UnityEngine.UI.Text>().Any(t => t.text == text);

    [Fact]
    public void MissionVoteStartsBattleRoyale()
    {
        string name = Client.NewName();
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var other = Pair(client, process, name);
            client.Command("key Tab");
            // The Tab key opens the players menu, from which the missions menu is reached.
            client.Command("send PlayersMenu MissionsMenu");
            ClMissionButton button = null;
            Assert.True(client.Until(() => button = Object.FindObjectOfType<ClMissionButton>()), "no missions");
            button.ShowActionMenu();
            client.Command("send StartVote OnPointerClick");
            // The process's vote text shows the first mission button is Battle Royale.
            Assert.True(process.Shows("voteText: Battle Royale"), process.Output);
            // The test expects PageUp to cast the process's vote, giving two voters.
            Send(process, "key PageUp");
            Assert.True(client.Until(() => Text("2 player(s)")), "no vote");
            // The match is on when a death zone exists and a text reads exactly "2".
            Assert.True(client.Until(() => Object.FindObjectOfType<ShDeathZone>() && Text("2")), "no battle");
            Send(process, "key Escape", "send PauseMenu Suicide");
            // The process's suicide leaves this client the last one standing.
            Assert.True(Shows(client, client.player.username + " has won Battle Royale!"));
            Assert.True(client.Until(() => !Object.FindObjectOfType<Counter>()), "counter stays");
        }
    }

    [Fact]
    public void KickVoteNeedsMoreThanTwoPlayers()
    {
        string name = Client.NewName();
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var other = Pair(client, process, name);
            client.Command("key Tab");
            ClPlayerButton button = null;
            // The button picked is the one for the process's player.
            Assert.True(client.Until(() => button = Object.FindObjectsOfType<ClPlayerButton>().FirstOrDefault(b => b.playerInfo.player == other)), "no button");
            button.ShowActionMenu();
            client.Command("send VoteKick OnPointerClick");
            Assert.True(process.Shows("voteText: Kick " + name), process.Output);
            Send(process, "key PageUp");
            Assert.True(client.Until(() => Text("2 player(s)")), "no vote");
            // With both players voting, the panel must still close within 40 s.
            Assert.True(client.Until(() => !Object.FindObjectOfType<VoteKickPanel>(), 40), "vote stays");
            client.Run(0.5f);
            // The other is still logged in, so two votes were not enough to kick.
            Assert.True(other);
        }
    }

    [Fact]
    public void PhoneCallReachesThePolice()
    {
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var m = client.manager;
            var phone = m.entityArray.OfType<ShPhone>().First();
            // The process's character is saved as police, so Pair logs it in with saved set to
            // true.
            string name = Characters.Save(servers, m, JobIndex.Police, null);
            // This client logs in as a citizen holding a phone.
            Pair(client, process, name, () => client.Login(Characters.Save(servers, m, JobIndex.Citizen, phone, (phone, 1))), true);
            ClPhoneCallButton button = null;
            Assert.True(client.Until(() =>
            {
                // The left mouse key is pressed until the list shows a call button for the police.
                client.Command("key Mouse0");
                return button = Object.FindObjectsOfType<ClPhoneCallButton>().FirstOrDefault(b => b.phoneCallInfo.phoneCall.jobIndex == JobIndex.Police);
            }), "no phone");
            button.ShowActionMenu();
            client.Command("send Call OnPointerClick");
            // The answer message counts the police reached.
            Assert.True(Shows(client, "Police(s)"), "no answer");
            Assert.True(process.Shows(client.player.username + " is calling for a Police"), process.Output);
        }
    }

    [Fact]
    public void RequestAcceptAndDeliver()
    {
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var m = client.manager;
            // The process's character is a delivery driver, logged in from its save.
            string name = Characters.Save(servers, m, JobIndex.DeliveryDriver, null);
            var other = Pair(client, process, name, null, true);
            var burger = m.requestableItems[1];
            client.player.originT.localRotation = Quaternion.Euler(-80, 0, 0); // nothing in sight: own actions
            client.Frames(2);
            Act(client, "Request Item");
            ClRequestItemButton button = null;
            Assert.True(client.Until(() => button = Object.FindObjectsOfType<ClRequestItemButton>().FirstOrDefault(b => b.requestItemInfo.requestItem.item == burger)), "no items");
            button.ShowActionMenu();
            client.Command("send Request OnPointerClick");
            Assert.True(Shows(client, "Requested " + burger.itemName), "not requested");
            client.Command("send RequestItemsMenu CloseMenu");
            // The meeting comes after the request, so the driver accepts it face to face.
            Meet(client, process, other);
            // The process opens its action menu on this player to accept, then again to deliver.
            Send(process, "key Mouse2", "send AcceptRequest OnPointerClick");
            Assert.True(Shows(client, name + " is delivering your " + burger.itemName), "not accepted");
            Send(process, "key Mouse2", "send DeliverItem OnPointerClick");
            // One burger in this client's inventory and its value taken from the 1000.
            Assert.True(client.Until(() => client.player.MyItemCount(burger.index) == 1 && client.player.MyMoneyCount() == 1000 - burger.value), "not delivered");
        }
    }

    [Fact]
    public void TradeFinalizesOnlyAfterBothConfirmAndACancelReturnsTheOffer()
    {
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var other = Pair(client, process, Client.NewName());
            Meet(client, process, other);
            var menu = Trade(client, process);
            menu.GiveAmount(client.manager.money.index, 100);
            // An offered amount leaves this inventory at once: 1000 - 100 = 900.
            Assert.True(client.Until(() => client.player.MyMoneyCount() == 900), "not offered");
            client.Command("send TradeMenu ConfirmTrade");
            // A finalize packet sent directly while the other side has not confirmed.
            client.clManager.SendToServer(Channel.Reliable, (byte)Packets.FinalizeTrade);
            client.Run(0.5f);
            // A further offer after confirming.
            menu.GiveAmount(client.manager.money.index, 100);
            client.Run(0.5f);
            // Still 900: neither the early finalize nor the late offer took effect.
            Assert.Equal(900, client.player.MyMoneyCount());
            Send(process, "send TradeMenu CloseMenu");
            // The process's close cancels the trade; the offer comes back to 1000 and "Trade
            // Canceled" shows.
            Assert.True(client.Until(() => !client.clManager.currentMenu && client.player.MyMoneyCount() == 1000) && Shows(client, "Trade Canceled"), "not returned");
        }
    }

    [Fact]
    public void ServerRefusesWhatTheRulesForbid()
    {
        // The ban file's text is kept to prove no packet wrote a ban.
        string name = Client.NewName(), bans = Path.Combine(GameProcess.Folder, "server", "bans.txt"), banned = File.ReadAllText(bans);
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var other = Pair(client, process, name);
            Meet(client, process, other);
            // The punch gives the other an offense, so these packets are refused for this client's
            // rank rather than for a lack of crimes.
            Punch(client, process);
            // a citizen is no police and no admin
            foreach (var packet in new[] { Packets.Ticket, Packets.DrugTest, Packets.PlaceInJail, Packets.Free, Packets.Kick, Packets.Ban, Packets.Arrest, Packets.RemoveJob, Packets.Teleport })
            {
                // Each forbidden packet names the other's ID.
                client.clManager.SendToServer(Channel.Reliable, (byte)packet, other.ID);
            }
            client.clManager.SendToServer(Channel.Reliable, (byte)Packets.Timescale, 3f);
            client.Command("hold S");
            // Walking until farther than placeDistance + 1 puts the other out of trading range.
            Assert.True(client.Until(() => client.player.Distance(other) > client.manager.placeDistance + 1), "not away");
            client.Command("release S");
            // too far to trade
            client.clManager.SendToServer(Channel.Reliable, (byte)Packets.TradeRequest, other.ID);
            // One second for any wrongly accepted packet to show.
            client.Run(1f);
            Assert.True(other && !other.IsHandcuffed() && other.job.jobIndex == JobIndex.Citizen && Time.timeScale == 1);
            Assert.Equal(1000, client.player.MyMoneyCount());
            Assert.Equal(banned, File.ReadAllText(bans));
            Assert.DoesNotContain(Object.FindObjectsOfType<Message>(), m => m.messageText.text.Contains("Trade request"));
        }
    }

    // A worn vest's protection is a percent: 50 halves a punch of 10
    [Fact]
    public void VestTakesItsPercentOffAPunch()
    {
        string name = Client.NewName();
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            // The vest item is found by its name.
            var vest = PlayTests.Item(client, "Vest");
            var other = Pair(client, process, name, () => client.Login(Characters.Save(servers, client.manager, JobIndex.Citizen, null, (vest, 1))));
            // Using the own player opens the inventory, where the vest is put on.
            client.Use(client.player, "Inventory");
            PlayTests.ItemAction(client, vest, ButtonType.Unequipped, "Put On");
            Assert.True(client.Until(() => client.player.armorLevel == 50), "no armor");
            // Escape closes the inventory before walking.
            client.Command("key Escape");
            Meet(client, process, other);
            Punch(client, process);
            // 100 - 5 = 95.
            Assert.Equal(95, client.player.health);
        }
    }

    // A green gangster kills a red one on the red gang's territory: a gang war starts, and with
    // two more of its defenders killed before the war's time is up the territory is green
    [Fact]
    public void GangWarWonTakesTheTerritory()
    {
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var m = client.manager;
            var pistol = m.entityArray.OfType<ShGun>().First();
            // the territory's cell runs from 50 to 150; the attacker faces its victim, an admin
            string name = Characters.Save(servers, m, JobIndex.GangsterGreen, pistol, new Vector3(90, 0, 90), (pistol, 1), (pistol.ammoItem, 48));
            string victim = Characters.Save(servers, m, JobIndex.GangsterRed, null, new Vector3(90, 0, 93));
            // The victim is made admin so it can teleport back after each respawn.
            using (ServerSteps.Edit("admins.txt", victim))
            {
                // The process logs in as the saved attacker and this client as the victim.
                var attacker = Pair(client, process, name, () => client.Login(victim), true);
                ShTerritory territory = null;
                Assert.True(client.Until(() => territory = Object.FindObjectOfType<ShTerritory>()), "no territory");
                for (int kill = 0; kill < 3; kill++)
                {
                    if (kill > 0)
                    {
                        // back from the spawn point: to the attacker, then a few steps ahead of it
                        Assert.True(client.Until(() => !client.player.IsDead() && client.player.Distance(attacker) > 20, 30), "no respawn");
                        client.clManager.SendToServer(Channel.Reliable, (byte)Packets.Teleport, attacker.ID);
                        Assert.True(client.Until(() => client.player.Distance(attacker) < 1), "not teleported");
                        // The victim walks until 3 m ahead of the attacker along z, back in its
                        // line of fire.
                        PlayTests.Walk(client, "W", p => p.z > attacker.GetPosition().z + 3);
                    }
                    Assert.True(client.Until(() =>
                    {
                        // Each poll fires and reloads, so the 48 rounds last through all three
                        // kills.
                        Send(process, "key Mouse0", "key R");
                        return client.player.IsDead();
                    }, 30), "not killed\n" + process.Output);
                    // Only the first kill is checked for the war; the test takes gang index 1 as
                    // the green gang.
                    Assert.True(kill > 0 || client.Until(() => territory.attackerIndex == 1), "no war");
                }
                // Three kills before the war ends give the territory to index 1.
                Assert.True(client.Until(() => territory.ownerIndex == 1), "territory kept");
            }
        }
    }

    [Fact]
    public void HungClientIsDropped()
    {
        string name = Client.NewName();
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var other = Pair(client, process, name);
            // kill -STOP suspends the process, so it stops answering while its connection is still
            // open.
            System.Diagnostics.Process.Start("kill", "-STOP " + process.Id).WaitForExit();
            // The server must drop the silent player within 10 s.
            Assert.True(client.Until(() => !other, 10), "still logged in");
        }
    }
}

/// <summary>Admin actions, on a server of their own: a kick blocks this machine's address.</summary>
public class AdminTests : IClassFixture<Servers>
{
    readonly Servers servers;

    public AdminTests(Servers servers)
    {
        this.servers = servers;
    }

    [Fact]
    public void AdminRemovesJobArrestsTeleportsTimescalesBansAndKicks()
    {
        // Both files are read before anything changes, and the finally block writes them back.
        string admins = Path.Combine(GameProcess.Folder, "server", "admins.txt"), bans = Path.Combine(GameProcess.Folder, "server", "bans.txt");
        string adminsText = File.ReadAllText(admins), bansText = File.ReadAllText(bans), admin = Client.NewName(), kicked = Client.NewName();
        try
        {
            // The admin name is appended directly; the finally block undoes it.
            File.AppendAllText(admins, System.Environment.NewLine + admin);
            using (var process = GameProcess.ClientProcess())
            using (var second = GameProcess.ClientProcess())
            using (var client = new Client())
            {
                var m = client.manager;
                // The process logs in as a saved police officer; this client registers under the
                // admin name.
                var other = SocialTests.Pair(client, process, Characters.Save(servers, m, JobIndex.Police, null), () => client.Register(admin), true);
                Assert.True(client.player.admin);
                // Opens the players menu, the target's button and the named action, then closes
                // the menu.
                void Admin(ShPlayer target, string action)
                {
                    client.Command("key Tab");
                    ClPlayerButton button = null;
                    Assert.True(client.Until(() => button = Object.FindObjectsOfType<ClPlayerButton>().FirstOrDefault(b => b.playerInfo.player == target)), "no button");
                    button.ShowActionMenu();
                    client.Command("send " + action.Replace(" ", "") + " OnPointerClick");
                    client.Command("send PlayersMenu CloseMenu");
                }
                Admin(other, "Remove Job");
                Assert.True(client.Until(() => other.job.jobIndex == JobIndex.Citizen), "job stays");
                Admin(other, "Arrest");
                Assert.True(client.Until(() => other.IsHandcuffed()), "not arrested");
                // Stepping more than 2 m away makes the teleport's effect measurable.
                client.Command("hold S");
                Assert.True(client.Until(() => client.player.Distance(other) > 2, 5f), "not away");
                client.Command("release S");
                Admin(other, "Teleport");
                // The teleport puts this client within 0.5 m of the target.
                Assert.True(client.Until(() => client.player.Distance(other) < 0.5f), "not there");
                foreach (var line in new[] { "key Tab", "send PlayersMenu AdminMenu", "send AdminMenu TimescaleMenu", "type inputField 2", "send TimescaleMenu SendTimescale" })
                {
                    client.Command(line);
                }
                Assert.True(client.Until(() => Time.timeScale == 2), "no timescale");
                Admin(other, "Ban");
                // A ban disconnects the player and writes this machine's address into bans.txt.
                Assert.True(client.Until(() => !other) && File.ReadAllText(bans).Contains("127.0.0.1"), "not banned");
                // The ban is lifted at once, because the second process connects from the same
                // address.
                File.WriteAllText(bans, bansText);
                second.Register(kicked);
                var third = SocialTests.Find(client, kicked);
                Admin(third, "Kick");
                // The kick disconnects the player and shows a message naming it.
                Assert.True(client.Until(() => !third) && SocialTests.Shows(client, kicked + " was kicked"), "not kicked");
            }
        }
        finally
        {
            File.WriteAllText(admins, adminsText);
            File.WriteAllText(bans, bansText);
        }
    }
}
