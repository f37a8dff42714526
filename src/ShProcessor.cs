/*
 * Converts items. Process checks that the player holds every input count, sends a message and
 * stops at the first shortfall. Only when all inputs are present does it remove them all and add
 * every output, so a failed check leaves the inventory untouched.
 */
using UnityEngine;

public class ShProcessor : ShPlaceable
{
	#region Variables

	[SerializeField] private ShInventoryItem[] input = null;
	[SerializeField] private ShInventoryItem[] output = null;

	#endregion
	#region Methods

	public void Process(ShPlayer player)
	{

		// Test
		foreach (ShInventoryItem inventoryItem in input)
		{
			if (player.MyItemCount(inventoryItem.item.index) < inventoryItem.count)
			{
				svEntity.SendToPlayer(player, Channel.Unsequenced, ClPacket.GameMessage, "Don't have enough " + inventoryItem.item.itemName);
				return;
			}
		}

		// Apply
		foreach (ShInventoryItem inventoryItem in input)
			player.TransferItem(DeltaInv.RemoveFromMe, inventoryItem.item.index, inventoryItem.count);

		foreach (ShInventoryItem inventoryItem in output)
			player.TransferItem(DeltaInv.AddToMe, inventoryItem.item.index, inventoryItem.count);

	}
	#endregion
}
