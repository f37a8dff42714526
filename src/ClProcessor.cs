/*
 * Adds a Process Drugs action whose test passes only for world entities. The action sends this
 * entity's ID to the server on the reliable channel.
 */
using UnityEngine;

public class ClProcessor : ClPlaceable
{
	#region Methods

	public override void RefreshActions()
	{
		base.RefreshActions();
		actions.Add(new Action("Process Drugs", ProcessTest, ProcessAction));
	}

	protected bool ProcessTest()
	{
		return entity.isWorldEntity;
	}

	protected void ProcessAction()
	{
		clManager.SendToServer(Channel.Reliable, (byte)Packets.Process, entity.ID);
	}

	#endregion
}
