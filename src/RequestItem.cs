/*
 * Wraps one requestable item; the constructor reads requestableItems[index], so index must be in
 * range, and RequestAdd sends that index to the server.
 */
using UnityEngine;

public sealed class RequestItem
{
	private ShManager manager;
	public int index;
	public ShItem item;

	public RequestItem(ShManager manager, int index)
	{
		this.manager = manager;
		this.index = index;
		this.item = manager.requestableItems[index];
	}
	public void RequestAdd()
	{
		manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.RequestAdd, index);
	}
}
