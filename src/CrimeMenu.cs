/*
 * Shows a player's offenses as buttons, optionally filtered by a crime index given as the first
 * argument, and totals fines and jail time. Initialize stores the target player before the base
 * call fills the list. It also hides the ticket button when the target is the local player, while
 * OfferTicket sends the target's ID.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class CrimeMenu : ListMenu
{
    [SerializeField]
    protected GameObject ticketButton;
    [SerializeField]
    protected Text fineText;
    [SerializeField]
    protected Text jailtimeText;
    [NonSerialized]
    public ShPlayer player;

    public override void ClearButtons(params object[] args)
    {
        byte code;
        if (args.Length > 0)
        {
            // The first argument must be a boxed byte; unboxing any other type throws. A code of 0
            // means no filter.
            code = (byte)args[0];
        }
        else
        {
            code = 0;
        }

        for (int i = buttonList.Count - 1; i >= 0; --i)
        {
            ClButton button = buttonList[i];
            // With a filter, only ClCrimeButtons whose offense index matches are destroyed and the
            // rest stay. Walking backwards keeps indexes valid during RemoveAt.
            if (code != 0)
            {
                ClCrimeButton crimeButton = button as ClCrimeButton;
                if (!crimeButton || crimeButton.crimeInfo.offense.GetCrimeIndex() != code)
                {
                    continue;
                }
            }
            Destroy(button.gameObject);
            buttonList.RemoveAt(i);
        }
    }

    public override void FillButtons(params object[] args)
    {
        byte code;
        if (args.Length > 0)
        {
            code = (byte)args[0];
        }
        else
        {
            code = 0;
        }

        foreach (ShOffense curOffense in player.offenses)
        {
            if (code == 0 || curOffense.GetCrimeIndex() == code)
            {
                CreateButton(new CrimeInfo(manager, contentPanel, player, curOffense));
            }
        }

        int totalFine = 0;
        float totalJailtime = 0;
        // The totals cover every offense even when the buttons are filtered.
        foreach (ShOffense curOffense in player.offenses)
        {
            totalFine += curOffense.GetCrime().fine;
            totalJailtime += curOffense.GetCrime().jailtime;
        }
        fineText.text = "$" + totalFine.ToString();

        // Example: 3725 seconds shows 01:02:05; Hours drops whole days, so 90000 seconds shows
        // 01:00:00.
        TimeSpan t = TimeSpan.FromSeconds(totalJailtime);
        jailtimeText.text = string.Format("{0:D2}:{1:D2}:{2:D2}", t.Hours, t.Minutes, t.Seconds);
    }

    public override void Initialize(ShManager manager, params object[] args)
    {
        // player must be set before base.Initialize, because that calls FillButtons, which reads
        // player.offenses.
        ShPlayer player = (ShPlayer)args[0];
        this.player = player;
        if (player == manager.clManager.myPlayer)
        {
            ticketButton.SetActive(false);
        }
        base.Initialize(manager, args);
    }

    public void OfferTicket()
    {
        manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.Ticket, player.ID);
    }
}
