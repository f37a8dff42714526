/*
 * Numbers each kind of inventory change and maps it, through two tables indexed by that number, to
 * its reverse and to what a viewer sees; also defines a serializable item stack.
 */
using UnityEngine;
using System;

public static class DeltaInv
{
	public const byte Null              = 0;
    public const byte AddToMe           = 1;
    public const byte RemoveFromMe      = 2;
    public const byte AddToOther        = 3;
    public const byte RemoveFromOther   = 4;
    public const byte MeToOther         = 5;
    public const byte OtherToMe         = 6;
    public const byte MeToTrade			= 7;
    public const byte TradeToMe			= 8;
    public const byte OtherToTrade      = 9;
    public const byte TradeToOther		= 10;
    public const byte StealFromOther	= 11; 

    /// <summary>
    /// E.g. MeToOther (5) reverses to OtherToMe; 0 marks codes without a reverse.
    /// </summary>
    public static byte[] InverseDelta = 
    {
        0,
        0,
        0,
        0,
        0,
        OtherToMe,
        MeToOther,
        OtherToTrade,
        TradeToOther,
        0,
        0,
        MeToTrade
    };
    /// <summary>
    /// E.g. AddToMe (1) shows a viewer AddToOther, and MeToOther (5) shows RemoveFromOther.
    /// </summary>
    public static byte[] ViewerDelta =
    {
    	0,
    	AddToOther,
    	RemoveFromOther,
    	0,
    	0,
    	RemoveFromOther,
    	AddToOther,
    	RemoveFromOther,
    	AddToOther,
    	0,
    	0,
    	AddToOther
    };
}
[Serializable]
public sealed class ShInventoryItem
{
	public ShItem item;
	public int count;
	[NonSerialized] public int currentValue;

	public ShInventoryItem(ShItem item, int count = 0, int currentValue = 0)
	{
		this.item = item;
		this.count = count;
		this.currentValue = currentValue;
	}
}
