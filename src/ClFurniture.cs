/*
 * Adds Reposition and Sell actions, which send the entity ID to the server when the local player
 * is in an apartment whose owned place matches the entity's place. Also adds Buy & Equip, which
 * sends the item index and closes the current menu.
 */
using UnityEngine;

public class ClFurniture : ClPlaceable
{
	#region Methods

	public override void RefreshActions()
	{
		base.RefreshActions();
		actions.Add(new Action("Reposition", OwnerTest, RepositionAction));
		actions.Add(new Action("Sell", OwnerTest, RemoveAction));
        actions.Add(new Action("Buy & Equip", BuyFurnitureTest, BuyFurnitureAction));
	}

	protected bool BuyFurnitureTest()
	{
		// Passes only while the apartment count for the player's parent is below apartmentLimit.
		return ButtonTest() && buttonInfo.manager.ApartmentCount(buttonInfo.myPlayer.GetParent()) < buttonInfo.manager.apartmentLimit;
	}

	protected bool OwnerTest()
	{
		return clManager && clManager.myPlayer.InApartment() && clManager.myPlayer.ownedPlace == entity.GetPlace();
	}

	protected void RepositionAction()
	{
		clManager.SendToServer(Channel.Reliable, (byte)Packets.RepositionEntity, entity.ID);
	}

	protected void RemoveAction()
	{
		clManager.SendToServer(Channel.Reliable, (byte)Packets.RemoveEntity, entity.ID);
	}

	protected void BuyFurnitureAction()
	{
		buttonInfo.manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.BuyFurniture, entity.index);
		buttonInfo.manager.clManager.CloseCurrentMenu();
	}

	#endregion
}
