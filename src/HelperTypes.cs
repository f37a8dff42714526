/*
 * Small data holders: a byte array with a size, a timestamped position, rotation and stance, a
 * stored message that can be sent to players later, and a call choice that closes the menu and
 * sends its index to the server.
 */
using UnityEngine;

public sealed class SizedArray
{
	public byte[] array;
	public int size;

	public SizedArray(byte[] array, int size)
	{
		this.array = array;
		this.size = size;
	}
}
public sealed class NetState
{
	public float timestamp;
	public Vector3 position;
	public Quaternion rotation;
	public byte stance;

	public NetState()
	{
		timestamp = 0;
		position = Vector3.zero;
		rotation = Quaternion.identity;
		stance = StanceIndex.Stand;
	}
	public NetState(float t, Vector3 p, Quaternion r, byte s)
	{
		timestamp = t;
		position = p;
		rotation = r;
		stance = s;
	}
	public void Set(float t, Vector3 p, Quaternion r, byte s)
	{
		timestamp = t;
		position = p;
		rotation = r;
		stance = s;
	}
	/// <summary>
	/// Copies each field of s; position and rotation are structs, so later changes to s do not
	/// reach this object.
	/// </summary>
	public void Set(NetState s)
	{
		timestamp = s.timestamp;
		position = s.position;
		rotation = s.rotation;
		stance = s.stance;
	}
}
public sealed class Packet
{
	private int channel;
	private byte packet;
	private object[] args;

	public Packet(int channel, byte packet, object[] args)
	{
		this.channel = channel;
		this.packet = packet;
		this.args = args;
	}
	/// <summary>
	/// The same Packet can be sent to several players, and each gets the stored channel, id and
	/// arguments.
	/// </summary>
	public void SendToPlayer(SvPlayer svPlayer)
	{
		svPlayer.SendToSelf(channel, packet, args);
	}
}
public sealed class PhoneCall
{
	private ShManager manager;
	public byte callIndex;
	public byte jobIndex;

	public PhoneCall(ShManager manager, byte index, byte jobIndex)
	{
		this.manager = manager;
		callIndex = index;
		this.jobIndex = jobIndex;
	}
	public void SendCall()
	{
		manager.clManager.CloseCurrentMenu();
		manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.SendCall, callIndex);
	}
}
