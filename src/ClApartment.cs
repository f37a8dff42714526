/*
 * Client-side actions for an apartment entrance. A player can preview an apartment they do not
 * own, and can enter or sell the one they own. Buying is allowed only when the apartment is not
 * already theirs. Preview and enter send the same enter-place request, and selling sends an empty
 * sell packet.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

public class ClApartment : ClEntrance
{
    // SHEntity references
    [SerializeField] protected ShApartment apartment;

    public ClApartment() { }

    public override void RefreshActions()
    {
        base.RefreshActions();
        actions.Add(new Action("Preview", PreviewTest, EnterPlaceAction));
        actions.Add(new Action("Sell", EnterPlaceTest, SellApartmentAction));
    }

    protected bool PreviewTest()
    {
        return base.EnterPlaceTest() && clManager.myPlayer.ownedApartment != apartment;
    }

    protected override bool EnterPlaceTest()
    {
        return base.EnterPlaceTest() && clManager.myPlayer.ownedApartment == apartment;
    }

    protected override bool BuyEntityTest()
    {
        return clManager.myPlayer.ownedApartment != apartment;
    }

    protected void SellApartmentAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.SellApartment, new object[] { });
    }
}
