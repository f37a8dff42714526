using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>Jobs between two players: the in-process client meets a client process.</summary>
[Collection("Online")]
public class SocialTests
{
    readonly Servers servers;

    public SocialTests(Servers servers)
    {
        this.servers = servers;
    }

    // The process registers, the client registers or logs in as a saved character; both close the
    // server's info. Returns the other player as this client sees it
    static ShPlayer Pair(Client client, GameProcess process, string name, string saved = null)
    {
        process.Register(name);
        if (saved == null)
        {
            client.Register(Client.NewName());
        }
        else
        {
            client.Login(saved);
            Assert.True(client.Until(() => client.Menu<ServerInfoMenu>()), "no server info");
        }
        Send(process, "send ServerInfoMenu CloseMenu");
        client.Command("send ServerInfoMenu CloseMenu");
        return Find(client, name);
    }

    static ShPlayer Find(Client client, string name)
    {
        ShPlayer found = null;
        Assert.True(client.Until(() => found = Object.FindObjectsOfType<ShPlayer>().FirstOrDefault(p => p.username == name)), "no " + name);
        return found;
    }

    // Turns the own player towards a point, as the mouse would
    static void Face(Client client, Vector3 point)
    {
        var direction = point - client.player.GetPosition();
        direction.y = 0;
        client.player.transform.rotation = Quaternion.LookRotation(direction);
        client.player.originT.localRotation = Quaternion.identity;
    }

    // Walks (key W) to stand in front of the other player, face to face
    static void Meet(Client client, ShPlayer other)
    {
        var spot = other.GetPosition() + other.transform.forward * 1.5f;
        Face(client, spot);
        client.Command("hold W");
        bool there = client.Until(() =>
        {
            Face(client, spot);
            return client.player.Distance(spot) < 0.4f;
        });
        client.Command("release W");
        Assert.True(there, "at " + client.player.GetPosition() + " not " + spot);
        Face(client, other.GetPosition());
        client.Frames(20);
    }

    // Picks an action on the entity in sight from the Use menu
    static void Act(Client client, string action)
    {
        client.Command("key Mouse2");
        client.Command("send " + action.Replace(" ", "") + " OnPointerClick");
    }

    static bool Shows(Client client, string text, float seconds = 20f) =>
        client.Until(() => Object.FindObjectsOfType<Message>().Any(m => m.messageText.text.Contains(text)), seconds);

    static void Send(GameProcess process, params string[] lines)
    {
        foreach (var line in lines)
        {
            process.Send(line);
            Thread.Sleep(300);
        }
    }

    [Fact]
    public void TradeSwapsOffers()
    {
        string name = Client.NewName();
        using (var process = GameProcess.ClientProcess())
        using (var client = new Client())
        {
            var other = Pair(client, process, name);
            Meet(client, other);
            Assert.True(other == client.player.clPlayer.highlightEntity, string.Join("; ", Object.FindObjectsOfType<ShPlayer>().Select(p => p.username + " " + p.name + " " + p.GetPosition() + " " + p.ID)) + " me " + client.player.ID + " hl " + client.player.clPlayer.highlightEntity.ID);
            client.Command("key Mouse2");
            client.Command("send Trade OnPointerClick");
            Send(process, "key Mouse2", "send Trade OnPointerClick");
            Assert.True(client.Until(() => client.clManager.currentMenu is TradeMenu), servers.server.Output);
            int money = client.player.MyMoneyCount();
            ((TradeMenu)client.clManager.currentMenu).GiveAmount(client.manager.money.index, 100);
            Send(process, "send 0 ShowActionMenu", "send RemoveOne OnPointerClick", "send TradeMenu ConfirmTrade");
            client.Command("send TradeMenu ConfirmTrade");
            Send(process, "send TradeMenu FinalizeTrade");
            client.Command("send TradeMenu FinalizeTrade");
            Assert.True(client.Until(() => !client.clManager.currentMenu), process.Output);
            Assert.Equal(money - 99, client.player.MyMoneyCount());
            process.Dispose();
            Assert.True(client.Until(() => !other, 10), servers.server.Output);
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
            var other = Pair(client, process, name, Characters.Save(servers, m, JobIndex.Police, m.handcuffs, (m.handcuffs, 2)));
            Meet(client, other);
            bool Crimes() => client.Until(() =>
            {
                client.Command("send CrimeMenu CloseMenu");
                Act(client, "View Crimes");
                client.Frames(10);
                return client.Menu<CrimeMenu>() && other.offenses.Count > 0;
            });
            Send(process, "key Mouse0");
            Assert.True(Crimes(), "no assault");
            int fine = other.offenses.Sum(o => o.GetCrime().fine);
            client.Command("send CrimeMenu OfferTicket");
            Assert.True(client.Until(() => client.player.MyMoneyCount() == fine && other.offenses.Count == 0), "no ticket");
            client.Command("send CrimeMenu CloseMenu");
            Send(process, "key Mouse0");
            client.Command("key Mouse0");
            Assert.True(client.Until(() => other.IsHandcuffed()), "not cuffed");
            Act(client, "Drug Test");
            Assert.True(Shows(client, name + " tested negative"));
            Act(client, "Free");
            Assert.True(client.Until(() => !other.IsHandcuffed()), "not freed");
            client.Frames(60); // the cuffs' use delay
            client.Command("key Mouse0");
            Assert.True(client.Until(() => other.IsHandcuffed()), "not cuffed again ");
            Assert.True(Crimes(), "no second assault");
            client.Command("send CrimeMenu CloseMenu");
            Act(client, "Place In Jail");
            Assert.False(Shows(client, "has no crimes", 1));
            Assert.True(client.Until(() => other.job.jobIndex == JobIndex.Prisoner), "not jailed " + string.Join("|", Object.FindObjectsOfType<Message>().Select(x => x.messageText.text)) + servers.server.Output);
            Assert.True(client.player.MyMoneyCount() > fine);
        }
    }
}
