using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// A player's jobs in game, each from its start through the running client and server: keys,
/// the action menus and the inventory menus, as a person would use them. A new player stands at
/// the spawn point facing a row of things to use (the ATM straight ahead) and walks sideways to
/// the one it wants.
/// </summary>
[Collection("Online")]
public class PlayTests
{
    public PlayTests(Servers servers)
    {
    }

    static ShPlayer Play(Client c)
    {
        var player = c.Register(Client.NewName());
        c.Command("key Escape"); // the server info shown at login
        Assert.True(c.Until(() => c.clManager.lockedCursor && !c.clManager.currentMenu), "menu open");
        return player;
    }

    static void Walk(Client c, string key, System.Func<Vector3, bool> there)
    {
        c.Command("hold " + key);
        Assert.True(c.Until(() => there(c.player.GetPosition()), 10), key + " " + c.player.GetPosition());
        c.Command("release " + key);
        c.Frames(20); // the last position reaches the server
    }

    static void WalkTo(Client c, float x)
    {
        if (x > c.player.GetPosition().x)
            Walk(c, "D", p => p.x >= x - 0.1f);
        else
            Walk(c, "A", p => p.x <= x + 0.1f);
    }

    // The Use key on what is in sight (or the own player), then the action's button
    static void Use(Client c, string action)
    {
        c.Command("key Mouse2");
        Assert.True(GameObject.Find(action.Replace(" ", "")), "no " + action + " on " + c.player.clPlayer.highlightEntity + c.player.clPlayer.highlightEntity.GetPosition() + (c.player.clPlayer.highlightEntity == c.player) + " from " + c.player.GetPosition() + string.Join(",", Object.FindObjectsOfType<ShEntity>().Select(e => e.name + e.GetPosition())));
        c.Command("send " + action.Replace(" ", "") + " OnPointerClick");
    }

    static T Open<T>(Client c, string action) where T : Component
    {
        Use(c, action);
        Assert.True(c.Until(() => c.Menu<T>()), "no " + typeof(T).Name);
        return c.Menu<T>();
    }

    static void Close(Client c)
    {
        c.Command("key Escape");
        Assert.True(c.Until(() => !c.clManager.currentMenu));
    }

    // An item's button in the open inventory menu, then an action of its menu
    static void ItemAction(Client c, ShItem item, ButtonType type, string action)
    {
        ClItemButton button = null;
        Assert.True(c.Until(() => button = Object.FindObjectsOfType<ClItemButton>().FirstOrDefault(b => b.itemInfo != null
            && b.itemInfo.type == type && b.itemInfo.invItem.item.index == item.index)), "no button " + item.itemName + " " + type);
        button.ShowActionMenu();
        c.Command("send " + action.Replace(" ", "") + " OnPointerClick");
    }

    static void Count(Client c, ShItem item, int count)
    {
        Assert.True(c.Until(() => c.player.MyItemCount(item.index) == count), item.itemName + " " + c.player.MyItemCount(item.index));
    }

    static ShItem Item(Client c, string name) => c.manager.entityArray.OfType<ShItem>().First(i => i.itemName == name);

    static ShPlayer Merchant() => Object.FindObjectsOfType<ShPlayer>().First(p => p.playerType == PlayerType.Merchant);

    static bool Said(string text) => Object.FindObjectsOfType<Message>().Any(m => m.messageText.text.Contains(text));

    static void Buy(Client c, ShItem item, int amount)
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
            Walk(c, "S", p => p.z < start.z - 3f);
            c.Command("key Space");
            Assert.True(c.Until(() => player.GetPosition().y > start.y + 0.3f), "no jump");
            Assert.True(c.Until(() => player.GetPosition().y <= start.y + 0.01f), "no landing");
            c.Command("hold LeftAlt");
            Assert.Equal(StanceIndex.Crouch, player.stance.index);
            c.Command("release LeftAlt");
            Assert.Equal(StanceIndex.Stand, player.stance.index);
            var camera = c.manager.mainCamera;
            var mode = camera.cameraMode;
            c.Command("key C");
            Assert.NotEqual(mode, camera.cameraMode);
            moved = player.GetPosition();
            c.Frames(20);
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
        Assert.True(c.Menu<ChatMenu>(), "no chat menu");
        c.Command("type inputField hello all");
        c.Command("key Return");
        Assert.True(other.Shows(player.username + ": hello all"), other.Output);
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
        var item = Item(c, buys.Item2 ?? "Burger");
        int money = player.MyMoneyCount();
        ItemAction(c, item, ButtonType.Buyable, "Buy One");
        Count(c, item, 1);
        Assert.True(player.MyMoneyCount() < money);
        ItemAction(c, item, ButtonType.Sellable, "Get Item Value");
        Assert.True(c.Until(() => Said(buys.Item1 == null ? "Outta my face" : item.itemName + " sells for $")));
        money = player.MyMoneyCount();
        ItemAction(c, item, ButtonType.Sellable, "Sell One");
        Count(c, item, buys.Item1 == null ? 1 : 0);
        Assert.True(buys.Item1 == null ? player.MyMoneyCount() == money : player.MyMoneyCount() > money);
    }

    // Another player, standing at the spawn point; this one steps back until it faces it closely
    static ShPlayer Face(Client c, GameProcess other)
    {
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
        WalkTo(c, 2);
        Open<EquipmentMenu>(c, "Inventory");
        ItemAction(c, pistol, ButtonType.Unequipped, "Bind Key 1");
        Close(c);
        c.Command("key 1");
        Assert.True(c.Until(() => player.curEquipable.index == pistol.index));
        var gun = (ShGun)player.curEquipable;
        var target = Face(c, other);
        c.Command("key Mouse0");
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
        WalkTo(c, 24);
        Use(c, "Get Job");
        Assert.True(c.Until(() => player.job.jobIndex == JobIndex.Paramedic), "no job");
        Count(c, defibrillator, 1);
        WalkTo(c, 2);
        Open<EquipmentMenu>(c, "Inventory");
        ItemAction(c, defibrillator, ButtonType.Unequipped, "Bind Key 2");
        Close(c);
        var target = Face(c, other);
        c.Command("key Mouse0");
        Assert.True(c.Until(() => target.health < target.maxStat), "no punch");
        c.Command("key 2");
        Assert.True(c.Until(() => player.curEquipable.index == defibrillator.index));
        Assert.True(c.Until(() =>
        {
            EngineLoop.Command("key Mouse0"); // once the switch is done
            return target.health == target.maxStat;
        }), "no heal");
        WalkTo(c, 2);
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
        Assert.True(c.Until(() => player.curWearables[(int)WearableType.Head].index == cap.index), "cap not worn");
        Count(c, cap, 0);
        ItemAction(c, burger, ButtonType.Unequipped, "Consume");
        Count(c, burger, 1);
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
        var crate = player.otherEntity;
        int stock = crate.MyItemCount(burger.index);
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
        Open<ATMMenu>(c, "Access ATM");
        c.Command("type inputField 100");
        c.Command("send ATMMenu Deposit");
        Assert.True(c.Until(() => player.MyMoneyCount() == money - 100 && Shows(c, "bankBalanceText", "$100")), "no deposit");
        c.Command("type inputField 40");
        c.Command("send ATMMenu Withdraw");
        Assert.True(c.Until(() => player.MyMoneyCount() == money - 60 && Shows(c, "bankBalanceText", "$60")), "no withdraw");
    }

    static bool Shows(Client c, string name, string text) =>
        Object.FindObjectsOfType<UnityEngine.UI.Text>().Any(t => t.name == name && t.text == text);
}
