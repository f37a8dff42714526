/*
 * In-game tests that play through a client against the shared servers, and rule tests that send
 * requests the server must refuse. PlayTests holds static helpers that the rule tests reuse. Play
 * registers and waits for the surroundings. Walk and WalkTo hold a key until a position test
 * holds. Use and Open press the use key and click an action. ItemAction clicks an item's menu
 * action, Count waits for an inventory count, and Fire presses the fire key until a condition
 * holds. Most checks wait with Until, because the server's answers arrive frames later. Some tests
 * start a second game process as a target or chat partner.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// A player's jobs in game, each from its start through the running client and server: keys,
/// the action menus and the inventory menus, as a person would use them. A new player stands at
/// the spawn point facing a row of things to use (the ATM straight ahead) and walks sideways to
/// the one it wants.
/// </summary>
public class PlayTests : IClassFixture<Servers>
{
    readonly Servers servers;

    public PlayTests(Servers servers)
    {
        this.servers = servers;
    }

    /// <summary>
    /// Returns the newly registered player with no menu open, at the spawn point. The helpers below
    /// assume this state.
    /// </summary>
    internal static ShPlayer Play(Client c)
    {
        var player = c.Register(Client.NewName());
        c.Command("key Escape"); // the server info shown at login
        Assert.True(c.Until(() => c.clManager.lockedCursor && !c.clManager.currentMenu), "menu open");
        Assert.True(c.Until(() => Object.FindObjectOfType<ShATM>()), "nothing around"); // the sector's entities follow
        return player;
    }

    /// <summary>
    /// Holds the key until the position test passes, then releases it. After 10 seconds it fails
    /// with the key and position in the message.
    /// </summary>
    internal static void Walk(Client c, string key, System.Func<Vector3, bool> there)
    {
        c.Command("hold " + key);
        Assert.True(c.Until(() => there(c.player.GetPosition()), 10), key + " " + c.player.GetPosition());
        c.Command("release " + key);
        c.Run(0.3f); // the last position reaches the server
    }

    /// <summary>
    /// Walks along x with D or A, whichever heads toward the target, and stops within 0.1 of it.
    /// For example, from x 0 to 4 it holds D until x is at least 3.9.
    /// </summary>
    internal static void WalkTo(Client c, float x)
    {
        if (x > c.player.GetPosition().x)
            Walk(c, "D", p => p.x >= x - 0.1f);
        else
            Walk(c, "A", p => p.x <= x + 0.1f);
    }

    // The Use key on what is in sight (or the own player), then the action's button
    internal static void Use(Client c, string action)
    {
        // The button is the game object named by the action with spaces removed, so Access ATM
        // becomes AccessATM. The check runs at once and reports the highlighted entity and the
        // position.
        c.Command("key Mouse2");
        Assert.True(GameObject.Find(action.Replace(" ", "")), "no " + action + " on " + c.player.clPlayer.highlightEntity + " from " + c.player.GetPosition());
        c.Command("send " + action.Replace(" ", "") + " OnPointerClick");
    }

    internal static T Open<T>(Client c, string action) where T : Component
    {
        // Uses the action, waits for a menu of type T, and returns that menu.
        Use(c, action);
        Assert.True(c.Until(() => c.Menu<T>()), "no " + typeof(T).Name);
        return c.Menu<T>();
    }

    /// <summary>
    /// Escape closes the open menu; the wait lasts until no menu is open.
    /// </summary>
    static void Close(Client c)
    {
        c.Command("key Escape");
        Assert.True(c.Until(() => !c.clManager.currentMenu));
    }

    // An item's button in the open inventory menu, then an action of its menu
    internal static void ItemAction(Client c, ShItem item, ButtonType type, string action)
    {
        // The same item can have buttons of several types, such as Buyable and Sellable in the
        // shop, so both the type and the item index must match. The action is then clicked by its
        // name without spaces, as in Use.
        ClItemButton button = null;
        Assert.True(c.Until(() => button = Object.FindObjectsOfType<ClItemButton>().FirstOrDefault(b => b.itemInfo != null
            && b.itemInfo.type == type && b.itemInfo.invItem.item.index == item.index)), "no button " + item.itemName + " " + type);
        button.ShowActionMenu();
        c.Command("send " + action.Replace(" ", "") + " OnPointerClick");
    }

    internal static void Count(Client c, ShItem item, int count)
    {
        // Waits until the player holds exactly that many of the item, and otherwise reports the
        // count it has.
        Assert.True(c.Until(() => c.player.MyItemCount(item.index) == count), item.itemName + " " + c.player.MyItemCount(item.index));
    }

    /// <summary>
    /// Finds the item by name among the manager's entities; First throws if there is none.
    /// </summary>
    internal static ShItem Item(Client c, string name) => c.manager.entityArray.OfType<ShItem>().First(i => i.itemName == name);

    /// <summary>
    /// True when the text of any shown Message contains the given text.
    /// </summary>
    internal static bool Said(string text) => Object.FindObjectsOfType<Message>().Any(m => m.messageText.text.Contains(text));

    /// <summary>
    /// Types the amount into Buy X's input and confirms it. Then waits for the count to rise by
    /// exactly that amount from what was held before.
    /// </summary>
    internal static void Buy(Client c, ShItem item, int amount)
    {
        int count = c.player.MyItemCount(item.index);
        ItemAction(c, item, ButtonType.Buyable, "Buy X");
        c.Command("type inputField " + amount);
        c.Command("send okayButton OnPointerClick");
        Count(c, item, count + amount);
    }

    [Fact]
    public void MoveJumpCrouchAndCycleCamera()
    {
        string name;
        Vector3 moved;
        using (var c = new Client())
        {
            var player = Play(c);
            name = player.username;
            Vector3 start = player.GetPosition();
            // Holding S lowers z by more than 3 units.
            Walk(c, "S", p => p.z < start.z - 3f);
            c.Command("key Space");
            // The jump must first rise more than 0.3 above the start height, then land within 0.01
            // of it.
            Assert.True(c.Until(() => player.GetPosition().y > start.y + 0.3f), "no jump");
            Assert.True(c.Until(() => player.GetPosition().y <= start.y + 0.01f), "no landing");
            c.Command("hold LeftAlt");
            // The crouch is checked at once, while LeftAlt is still held.
            Assert.Equal(StanceIndex.Crouch, player.stance.index);
            c.Command("release LeftAlt");
            Assert.True(c.Until(() => player.stance.index == StanceIndex.Stand), "still crouching");
            var camera = c.manager.mainCamera;
            var mode = camera.cameraMode;
            c.Command("key C");
            Assert.NotEqual(mode, camera.cameraMode);
            moved = player.GetPosition();
            c.Run(0.3f);
        }
        using (var c = new Client())
        {
            var player = c.Login(name); // the server kept where the player went
            Assert.True(player.Distance(moved) < 0.5f, player.GetPosition() + " " + moved);
        }
    }

    [Fact]
    public void GlobalAndLocalChatArrive()
    {
        using var other = GameProcess.ClientProcess();
        using var c = new Client();
        string otherName = Client.NewName();
        other.Register(otherName);
        var player = Play(c);
        c.Command("key T");
        // T opens the chat menu at once, and Return sends the text to all. The other process must
        // then print the line with this player's name.
        Assert.True(c.Menu<ChatMenu>(), "no chat menu");
        c.Command("type inputField hello all");
        c.Command("key Return");
        Assert.True(other.Shows(player.username + ": hello all"), other.Output);
        // In the other process, Escape, Y for the local chat, the text and Return are sent one by
        // one.
        foreach (var line in new[] { "key Escape", "key Y", "type inputField hello near", "key Return" })
        {
            other.Send(line);
            System.Threading.Thread.Sleep(300); // a frame or more each, as typed
        }
        Assert.True(c.Until(() => Said(otherName + ": hello near")));
    }

    [Fact]
    public void ShopBuySellAndAskValue()
    {
        using var c = new Client();
        var player = Play(c);
        WalkTo(c, 4);
        Open<ShoppingMenu>(c, "Shop");
        // the merchant's greeting tells what it buys; one that buys nothing says nothing
        var buys = new[] { ("clothes", "Cap"), ("food", "Burger"), ("weapons", "Pistol") }.FirstOrDefault(b => Said(b.Item1));
        // With no greeting matched, buys is the default tuple, so the Burger is used and the sale
        // is expected to be refused.
        var item = Item(c, buys.Item2 ?? "Burger");
        int money = player.MyMoneyCount();
        // bought at the price shown
        ClItemButton button = null;
        Assert.True(c.Until(() => button = Object.FindObjectsOfType<ClItemButton>().FirstOrDefault(b => b.itemInfo?.type == ButtonType.Buyable && b.itemInfo.invItem.item == item)));
        // The price label begins with a dollar sign, which is trimmed before it is parsed.
        var price = button.GetComponentsInChildren<UnityEngine.UI.Text>().First(t => t.name == "extraLabel").text;
        ItemAction(c, item, ButtonType.Buyable, "Buy One");
        Count(c, item, 1);
        Assert.Equal(money - int.Parse(price.TrimStart('$')), player.MyMoneyCount());
        ItemAction(c, item, ButtonType.Sellable, "Get Item Value");
        // The answer is either the refusal or a line naming the item with "sells for $". The text
        // after the dollar sign, value[1], is the value.
        string answer = buys.Item1 == null ? "Outta my face" : item.itemName + " sells for $";
        Assert.True(c.Until(() => Said(answer)));
        var value = Object.FindObjectsOfType<Message>().Select(m => m.messageText.text).First(t => t.Contains(answer)).Split('$');
        money = player.MyMoneyCount();
        ItemAction(c, item, ButtonType.Sellable, "Sell One");
        // A merchant that buys nothing leaves both the item and the money as they were. Otherwise
        // the item goes and the money rises by the value asked.
        Count(c, item, buys.Item1 == null ? 1 : 0);
        Assert.Equal(money + (buys.Item1 == null ? 0 : int.Parse(value[1])), player.MyMoneyCount()); // sold for the value asked
    }

    // Another player, standing at the spawn point; this one steps back until it faces it closely
    static ShPlayer Face(Client c, GameProcess other)
    {
        // The other process registers first, so it stands at the spawn point while this player, at
        // x 0, backs off until z is below -1.2.
        string name = Client.NewName();
        other.Register(name);
        WalkTo(c, 0);
        Walk(c, "S", p => p.z < -1.2f);
        ShPlayer target = null;
        Assert.True(c.Until(() => target = Object.FindObjectsOfType<ShPlayer>().FirstOrDefault(p => p.username == name)));
        return target;
    }

    [Fact]
    public void EquipFireReloadAndHit()
    {
        using var other = GameProcess.ClientProcess();
        using var c = new Client();
        var player = Play(c);
        ShItem pistol = Item(c, "Pistol"), ammo = Item(c, "Ammo");
        WalkTo(c, 4);
        Open<ShoppingMenu>(c, "Shop");
        Buy(c, pistol, 1);
        Buy(c, ammo, 20);
        Close(c);
        // At x 2 nothing is in sight, so the use key acts on the own player and offers Inventory.
        WalkTo(c, 2);
        Open<EquipmentMenu>(c, "Inventory");
        // Binding the pistol to key 1 lets key 1 equip it.
        ItemAction(c, pistol, ButtonType.Unequipped, "Bind Key 1");
        Close(c);
        c.Command("key 1");
        Assert.True(c.Until(() => player.curEquipable.index == pistol.index));
        var gun = (ShGun)player.curEquipable;
        var target = Face(c, other);
        c.Command("key Mouse0");
        // The clip is filled from carried ammo up to 12. With 20 carried, one shot leaves 19
        // carried and 11 in the clip, and R refills the clip to 12.
        Count(c, ammo, 19);
        Assert.True(c.Until(() => target.health < target.maxStat), "no hit");
        Assert.Equal(11, gun.currentClip);
        c.Command("key R");
        Assert.True(c.Until(() => gun.currentClip == 12), "no reload");
    }

    [Fact]
    public void GetJobHealAndQuitJob()
    {
        using var other = GameProcess.ClientProcess();
        using var c = new Client();
        var player = Play(c);
        var defibrillator = Item(c, "Defibrillator");
        // The boss at x 24 hires into Paramedic and hands over a defibrillator.
        WalkTo(c, 24);
        Use(c, "Get Job");
        Assert.True(c.Until(() => player.job.jobIndex == JobIndex.Paramedic), "no job");
        Count(c, defibrillator, 1);
        WalkTo(c, 2);
        Open<EquipmentMenu>(c, "Inventory");
        ItemAction(c, defibrillator, ButtonType.Unequipped, "Bind Key 2");
        Close(c);
        var target = Face(c, other);
        // The defibrillator is not yet in hand, so this click punches the target and lowers its
        // health. The defibrillator then has to restore it to full.
        c.Command("key Mouse0");
        Assert.True(c.Until(() => target.health < target.maxStat), "no punch");
        c.Command("key 2");
        Assert.True(c.Until(() => player.curEquipable.index == defibrillator.index));
        Fire(c, () => target.health == target.maxStat, "no heal"); // once the switch is done
        WalkTo(c, 2);
        // Quit Job, offered by the own player at x 2, must restore Citizen and take the
        // defibrillator back.
        Use(c, "Quit Job");
        Assert.True(c.Until(() => player.job.jobIndex == JobIndex.Citizen), "job kept");
        Count(c, defibrillator, 0);
    }

    [Fact]
    public void WearConsumeDropAndCollect()
    {
        using var c = new Client();
        var player = Play(c);
        ShItem cap = Item(c, "Cap"), burger = Item(c, "Burger");
        WalkTo(c, 4);
        Open<ShoppingMenu>(c, "Shop");
        Buy(c, cap, 1);
        Buy(c, burger, 2);
        Close(c);
        WalkTo(c, 2);
        Open<EquipmentMenu>(c, "Inventory");
        ItemAction(c, cap, ButtonType.Unequipped, "Put On");
        // Put On moves the cap from the inventory into the head slot. Take Off returns it, and the
        // slot then holds the manager's null wearable for the head.
        Assert.True(c.Until(() => player.curWearables[(int)WearableType.Head].index == cap.index), "cap not worn");
        Count(c, cap, 0);
        ItemAction(c, cap, ButtonType.Equipped, "Take Off");
        Count(c, cap, 1);
        Assert.True(c.Until(() => player.curWearables[(int)WearableType.Head].index == c.manager.nullWearable[(int)WearableType.Head].index), "cap still worn");
        // Consume uses up one of the two burgers.
        ItemAction(c, burger, ButtonType.Unequipped, "Consume");
        Count(c, burger, 1);
        // DropInventory must empty the inventory into a briefcase lying within one unit of the
        // player.
        c.Command("send EquipmentMenu DropInventory");
        Assert.True(c.Until(() => player.myItems.Count == 0), "not dropped");
        Assert.True(c.Until(() => Object.FindObjectsOfType<ShEntity>().Any(e => e.name.StartsWith("Briefcase") && e.Distance(player) < 1f)), "no briefcase");
        WalkTo(c, -4); // a burger lies there
        Use(c, "Collect");
        Count(c, burger, 1);
    }

    [Fact]
    public void ViewContainerTakeAndGive()
    {
        using var c = new Client();
        var player = Play(c);
        var burger = Item(c, "Burger");
        WalkTo(c, 8);
        Open<ViewMenu>(c, "View Items");
        // otherEntity is the crate whose items are shown. Its stock is counted before anything is
        // moved.
        var crate = player.otherEntity;
        int stock = crate.MyItemCount(burger.index);
        // Take One moves a burger from the crate to the player, and Remove One puts it back. Both
        // sides are checked each time.
        ItemAction(c, burger, ButtonType.Others, "Take One");
        Count(c, burger, 1);
        Assert.True(c.Until(() => crate.MyItemCount(burger.index) == stock - 1));
        ItemAction(c, burger, ButtonType.Mine, "Remove One");
        Count(c, burger, 0);
        Assert.True(c.Until(() => crate.MyItemCount(burger.index) == stock));
    }

    [Fact]
    public void DepositAndWithdrawAtATM()
    {
        using var c = new Client();
        var player = Play(c);
        int money = player.MyMoneyCount();
        // The ATM stands straight ahead of the spawn point, so no walk is needed.
        Open<ATMMenu>(c, "Access ATM");
        c.Command("type inputField 100");
        c.Command("send ATMMenu Deposit");
        // Depositing 100 and then withdrawing 40 leaves $60 in the bank and 60 less cash. For cash
        // m, that is m-100 after the deposit and m-60 after the withdrawal.
        Assert.True(c.Until(() => player.MyMoneyCount() == money - 100 && Shows(c, "bankBalanceText", "$100")), "no deposit");
        c.Command("type inputField 40");
        c.Command("send ATMMenu Withdraw");
        Assert.True(c.Until(() => player.MyMoneyCount() == money - 60 && Shows(c, "bankBalanceText", "$60")), "no withdraw");
    }

    /// <summary>
    /// True when a Text with that name reads exactly the given text.
    /// </summary>
    internal static bool Shows(Client c, string name, string text) =>
        Object.FindObjectsOfType<UnityEngine.UI.Text>().Any(t => t.name == name && t.text == text);

    // A character saved with the items and the one named in hand, logged in and playing
    ShPlayer Join(Client c, string inHand, params (string name, int count)[] items)
    {
        // Characters.Save writes a Citizen save holding those items and returns the name to log in
        // with. The wait afterwards also needs an ATM, as in Play.
        var player = c.Login(Characters.Save(servers, c.manager, JobIndex.Citizen, inHand == null ? null : Item(c, inHand),
            items.Select(i => (Item(c, i.name), i.count)).ToArray()));
        c.Command("key Escape"); // the server info shown at login
        Assert.True(c.Until(() => !c.clManager.currentMenu && Object.FindObjectOfType<ShATM>()), "not playing");
        return player;
    }

    // Fires (uses) what is in hand once it is ready, until the condition holds
    internal static void Fire(Client c, System.Func<bool> done, string message)
    {
        // Each wait step presses the key once and then tests the condition. Presses made while the
        // item isn't ready are simply repeated.
        Assert.True(c.Until(() =>
        {
            EngineLoop.Command("key Mouse0");
            return done();
        }), message);
    }

    [Fact]
    public void ProcessLeavesIntoWeed()
    {
        using var c = new Client();
        Join(c, null, ("Leaves", 1));
        ShProcessor processor = null;
        // The processor is waited for, since entities arrive after login.
        Assert.True(c.Until(() => processor = Object.FindObjectOfType<ShProcessor>()), "no processor");
        c.Use(processor, "Process Drugs");
        Count(c, Item(c, "Weed"), 1);
        Count(c, Item(c, "Leaves"), 0);
    }

    [Fact]
    public void PlantASeedOnGrassAndSeeItGrow()
    {
        using var c = new Client();
        var player = Join(c, "Seed", ("Seed", 1));
        WalkTo(c, -24);
        c.Command("mouse 0 -8"); // looks down at the grass ahead
        c.Run(0.3f); // the view reaches the server
        // Keeps pressing until the one seed is used up.
        Fire(c, () => player.MyItemCount(Item(c, "Seed").index) == 0, "not planted");
        // grown where it was planted (the preview in hand is no world entity)
        Assert.True(c.Until(() => Object.FindObjectsOfType<ShDrugMaterial>().Any(d => d.isWorldEntity && d.Distance(new Vector3(-24, 0.1f, 3.4f)) < 0.5f)), "nothing grew");
    }

    [Fact]
    public void FireTheTurret()
    {
        using var c = new Client();
        var player = Join(c, null);
        ShTurret turret = null;
        Assert.True(c.Until(() => turret = Object.FindObjectOfType<ShTurret>()), "no turret");
        c.Use(turret, "Drive");
        Assert.True(c.Until(() => player.curTransport == turret), "not in the turret");
        var at = turret.GetPosition();
        ShContact shell = null;
        // The found shell is kept, so the next wait can see it destroyed.
        Fire(c, () => shell = Object.FindObjectOfType<ShContact>(), "no shot");
        Assert.True(c.Until(() => !shell), "no blast"); // destroyed, not only out of sight
        // Assert.False on a 2-second Until means the turret never moved more than 1 unit in that
        // time.
        Assert.False(c.Until(() => turret.Distance(at) > 1, 2), "pushed to " + turret.GetPosition());
    }

    [Theory]
    [InlineData("ImpactGrenade")]
    [InlineData("Grenade")]
    public void ThrowAnExplosiveAndGetHurt(string name)
    {
        using var c = new Client();
        var player = Join(c, name, (name, 1));
        // The thrower must be hurt by the explosive. For 2 seconds afterwards, the thrower must
        // never be more than 5 units from where it threw.
        WalkTo(c, -28); // nothing ahead
        var at = player.GetPosition();
        Fire(c, () => player.MyItemCount(Item(c, name).index) == 0, "not thrown");
        Assert.True(c.Until(() => player.health < player.maxStat), "not hurt");
        Assert.False(c.Until(() => player.Distance(at) > 5, 2), "pushed to " + player.GetPosition());
    }

    [Fact]
    public void TurnOnAFlashlight()
    {
        using var c = new Client();
        var player = Join(c, null, ("Flashlight", 1));
        var flashlight = Item(c, "Flashlight");
        WalkTo(c, 2);
        Open<EquipmentMenu>(c, "Inventory");
        ItemAction(c, flashlight, ButtonType.Unequipped, "Bind Key 1");
        Close(c);
        c.Command("key 1");
        Assert.True(c.Until(() => player.curEquipable.index == flashlight.index), "not in hand");
        // The light is checked at once, as soon as the flashlight is in hand.
        Assert.True(player.curEquipable.GetComponentInChildren<Light>().enabled, "no light");
    }
}

/// <summary>
/// The rules under those jobs, as the server answers them: each refused move is followed by an
/// allowed one, whose answer shows that the refused one changed nothing.
/// </summary>
public class PlayRuleTests : IClassFixture<Servers>
{
    readonly Servers servers;

    public PlayRuleTests(Servers servers)
    {
        this.servers = servers;
    }

    /// <summary>
    /// Plays, then opens the shop at x 4 and leaves it open, so that TakeAmount can be called on
    /// the menu directly.
    /// </summary>
    static ShPlayer Shop(Client c)
    {
        var player = PlayTests.Play(c);
        PlayTests.WalkTo(c, 4);
        PlayTests.Open<ShoppingMenu>(c, "Shop");
        return player;
    }

    [Theory]
    [InlineData("Pistol", 3, "Not enough funds")] // 3 x 500 for 1000
    [InlineData("Burger", 50, null)] // more than the stock
    [InlineData("Burger", 0, null)]
    public void ShopRefusesABuy(string name, int amount, string message)
    {
        using var c = new Client();
        var player = Shop(c);
        ShItem item = PlayTests.Item(c, name), burger = PlayTests.Item(c, "Burger");
        int money = player.MyMoneyCount();
        // The refused amount is requested first, then one burger. The only change must be one
        // burger bought, so the refused item's count stays 0 unless it is the burger itself.
        c.Menu<ShoppingMenu>().TakeAmount(item.index, amount);
        c.Menu<ShoppingMenu>().TakeAmount(burger.index, 1);
        PlayTests.Count(c, burger, 1);
        Assert.Equal(item == burger ? 1 : 0, player.MyItemCount(item.index));
        // The merchant's stock is counted after the sale, so one is added back to price the burger
        // at the stock it was sold from.
        Assert.Equal(money - burger.GetValue(Merchant(c).MyItemCount(burger.index) + 1, true), player.MyMoneyCount());
        Assert.True(message == null || PlayTests.Said(message));
    }

    [Fact]
    public void BankBalanceKeptAcrossLogin()
    {
        string name;
        int money;
        using (var c = new Client())
        {
            var player = PlayTests.Play(c);
            name = player.username;
            money = player.MyMoneyCount();
            PlayTests.Open<ATMMenu>(c, "Access ATM");
            c.Command("type inputField 100");
            c.Command("send ATMMenu Deposit");
            Assert.True(c.Until(() => PlayTests.Shows(c, "bankBalanceText", "$100")));
        }
        using (var c = new Client())
        {
            var player = c.Login(name);
            // a save's items are sent after the server info
            Assert.True(c.Until(() => player.MyMoneyCount() == money - 100), "money " + player.MyMoneyCount());
            c.Command("key Escape");
            Assert.True(c.Until(() => Object.FindObjectOfType<ShATM>()));
            PlayTests.Open<ATMMenu>(c, "Access ATM");
            Assert.True(c.Until(() => PlayTests.Shows(c, "bankBalanceText", "$100")), "balance lost");
        }
    }

    [Theory]
    [InlineData(Packets.TrySetEquipable, "Pistol")]
    [InlineData(Packets.SetWearable, "Cap")]
    public void ServerRefusesWhatIsNotCarried(Packets packet, string name)
    {
        using var c = new Client();
        var player = PlayTests.Play(c);
        var item = PlayTests.Item(c, name);
        // Asks to equip or wear an item that a new player doesn't carry, sent straight to the
        // server.
        c.clManager.SendToServer(Channel.Reliable, (byte)packet, item.index);
        c.Command("key 6"); // surrender: allowed, and answered after the refused one
        Assert.True(c.Until(() => player.curEquipable.index == c.manager.surrender.index));
        // Where(w => w) skips empty wearable slots before their indices are compared.
        Assert.DoesNotContain(item.index, player.curWearables.Where(w => w).Select(w => w.index));
    }

    [Fact]
    public void BossHiresOnlyIntoAnotherJob()
    {
        using var c = new Client();
        var player = PlayTests.Play(c);
        PlayTests.WalkTo(c, 24);
        // At x 24 the boss is the highlighted entity; its ID is kept to ask it again.
        var boss = (ShPlayer)player.clPlayer.highlightEntity;
        PlayTests.Use(c, "Get Job");
        PlayTests.Count(c, PlayTests.Item(c, "Defibrillator"), 1);
        c.clManager.SendToServer(Channel.Reliable, (byte)Packets.GetJob, boss.ID); // no longer offered
        c.Command("key 6"); // answered after it
        Assert.True(c.Until(() => player.curEquipable.index == c.manager.surrender.index));
        // Only one hiring message may exist, so the repeated request hired no one.
        Assert.Single(Object.FindObjectsOfType<Message>(), m => m.messageText.text == "You are now a Paramedic");
    }

    // Walks (again while another walks between) to the boss at x and picks Get Job
    static void GetJob(Client c, float x)
    {
        Assert.True(c.Until(() =>
        {
            // Each attempt first closes any leftover action menu, so Find sees only the button of
            // the new one.
            c.clManager.DestroyActionMenu();
            PlayTests.WalkTo(c, x);
            c.Command("key Mouse2");
            return GameObject.Find("GetJob");
        }, 30), "no Get Job at " + x);
        c.Command("send GetJob OnPointerClick");
    }

    // The bosses stand in a row from x 24, each hiring into its own job; the police boss takes
    // no wanted player (and hunts one: the wanted player starts in front of it)
    [Fact]
    public void EachBossHiresIntoItsJobButPoliceRefuseTheWanted()
    {
        float policeX;
        using (var c = new Client())
        {
            var player = PlayTests.Play(c);
            ShPlayer[] bosses = null;
            // Waits until all 9 bosses are present. They are ordered by x so they are visited from
            // left to right.
            Assert.True(c.Until(() => (bosses = Object.FindObjectsOfType<ShPlayer>().Where(p => p.playerType == PlayerType.Boss).OrderBy(p => p.GetPosition().x).ToArray()).Length == 9), "bosses");
            policeX = bosses.First(b => b.job.jobIndex == JobIndex.Police).GetPosition().x;
            foreach (var boss in bosses)
            {
                GetJob(c, boss.GetPosition().x);
                // Each boss must hire into its own job before the next boss is visited.
                Assert.True(c.Until(() => player.job.jobIndex == boss.job.jobIndex), boss.job.info.jobName);
            }
        }
        using (var c = new Client())
        {
            string name = Client.NewName();
            ServerSteps.WriteSave(servers.server.dataPath, c.manager, name, data =>
            {
                data.position = new Vector3(policeX, 0, 0);
                // The offenses are a crime index byte followed by the bytes of the float 600 in
                // ShManager.NetworkOrder.
                data.offenses = new[] { CrimeIndex.Assault }.Concat(ShManager.NetworkOrder(System.BitConverter.GetBytes(600f))).ToArray();
            });
            var player = c.Login(name);
            c.Command("key Escape");
            GetJob(c, policeX);
            // The police boss must refuse, and the job must stay Citizen.
            Assert.True(c.Until(() => PlayTests.Said("Criminal record: application denied")), "not refused");
            Assert.Equal(JobIndex.Citizen, player.job.jobIndex);
        }
    }

    [Fact]
    public void AnEmptiedBriefcaseGoes()
    {
        using var c = new Client();
        var player = PlayTests.Play(c);
        int money = player.MyMoneyCount();
        PlayTests.WalkTo(c, 2);
        PlayTests.Open<EquipmentMenu>(c, "Inventory");
        // Drops everything, money included, so the carried money must reach 0.
        c.Command("send EquipmentMenu DropInventory");
        PlayTests.Count(c, c.manager.money, 0);
        PlayTests.Walk(c, "S", p => p.z < -1.5f); // the briefcase ahead
        PlayTests.Open<ViewMenu>(c, "View Items");
        var briefcase = player.otherEntity;
        // Taking all the money back must restore the full amount and leave the briefcase empty,
        // which then must be destroyed.
        PlayTests.ItemAction(c, c.manager.money, ButtonType.Others, "Take All");
        PlayTests.Count(c, c.manager.money, money);
        Assert.True(c.Until(() => !briefcase), "briefcase left");
    }

    /// <summary>
    /// Finds the first player of Merchant type; First throws if there is none.
    /// </summary>
    static ShPlayer Merchant(Client c) => Object.FindObjectsOfType<ShPlayer>().First(p => p.playerType == PlayerType.Merchant);

    [Theory]
    [InlineData("Deposit", 5000)] // more than the cash
    [InlineData("Withdraw", 50)] // more than the balance
    [InlineData("Deposit", -5)]
    public void AtmRefuses(string method, int amount)
    {
        using var c = new Client();
        var player = PlayTests.Play(c);
        int money = player.MyMoneyCount();
        PlayTests.Open<ATMMenu>(c, "Access ATM");
        // A refused request must change nothing before the 10 deposit. A -5 deposit accepted would
        // have left $5 in the bank and money-5 cash instead of $10 and money-10.
        c.Command("type inputField " + amount);
        c.Command("send ATMMenu " + method);
        c.Command("type inputField 10");
        c.Command("send ATMMenu Deposit");
        Assert.True(c.Until(() => player.MyMoneyCount() == money - 10 && PlayTests.Shows(c, "bankBalanceText", "$10")), "balance");
    }

    [Theory]
    [InlineData(DeltaInv.OtherToMe, 100)] // more than the crate holds
    [InlineData(DeltaInv.MeToOther, 1)] // a burger the player has not
    [InlineData(DeltaInv.OtherToMe, -1)]
    public void ContainerRefusesATransfer(byte deltaType, int amount)
    {
        using var c = new Client();
        var player = PlayTests.Play(c);
        var burger = PlayTests.Item(c, "Burger");
        PlayTests.WalkTo(c, 8);
        var menu = PlayTests.Open<ViewMenu>(c, "View Items");
        int stock = player.otherEntity.MyItemCount(burger.index);
        // Either takes more than allowed or gives a burger the player doesn't hold. If that moved
        // anything, taking one and giving it back would not leave the counts at 1 and 0.
        if (deltaType == DeltaInv.OtherToMe)
            menu.TakeAmount(burger.index, amount);
        else
            menu.GiveAmount(burger.index, amount);
        // Taking one burger and giving it back must move exactly one each way.
        menu.TakeAmount(burger.index, 1);
        PlayTests.Count(c, burger, 1);
        Assert.True(c.Until(() => player.otherEntity.MyItemCount(burger.index) == stock - 1));
        menu.GiveAmount(burger.index, 1);
        PlayTests.Count(c, burger, 0);
    }

    [Fact]
    public void ShotsTakeAmmoUntilNoneIsLeft()
    {
        using var c = new Client();
        var player = Shop(c);
        ShItem pistol = PlayTests.Item(c, "Pistol"), ammo = PlayTests.Item(c, "Ammo");
        PlayTests.Buy(c, pistol, 1);
        PlayTests.Buy(c, ammo, 2);
        c.Command("key Escape");
        Assert.True(c.Until(() => !c.clManager.currentMenu));
        PlayTests.WalkTo(c, 2); // nothing in the line of fire
        // The pistol is equipped by sending the packet directly, not through a bound key.
        c.clManager.SendToServer(Channel.Reliable, (byte)Packets.TrySetEquipable, pistol.index);
        Assert.True(c.Until(() => player.curEquipable.index == pistol.index));
        var gun = (ShGun)player.curEquipable;
        // Two carried rounds fill the clip with only 2.
        Assert.Equal(2, gun.currentClip);
        // Each pass waits for the carried ammo to reach left: first 1, then 0.
        for (int left = 1; left >= 0; left--)
        {
            PlayTests.Fire(c, () => player.MyItemCount(ammo.index) == left, "no shot"); // once the gun is ready again
        }
        Assert.Equal(0, gun.currentClip);
        // With nothing left, the player's Fire returns false and the gun can't be reloaded.
        Assert.False(player.Fire());
        Assert.False(gun.CanReload());
    }
}
