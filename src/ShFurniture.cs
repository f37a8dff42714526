/*
 * Refuses placement outside an apartment, showing a message only to the local main player. On the
 * server, the player is switched to hands before the base placement completes.
 */
using UnityEngine;

public class ShFurniture : ShPlaceable
{
	#region Methods

	public override bool HitCheck(out RaycastHit hit)
	{
		if (!player.InApartment())
		{
			if (player.IsClientMain())
				manager.clManager.ShowGameMessage("Must place in your apartment");
			hit = new RaycastHit();
			return false;
		}
		return base.HitCheck(out hit);
	}

	protected override void HitComplete(RaycastHit hit)
	{
		if (manager.isServer)
			player.svPlayer.SvSetEquipable(manager.hands.index);
		base.HitComplete(hit);
	}
	#endregion
}
