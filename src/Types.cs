using UnityEngine;

// A structure that groups an action with its test
public sealed class Action
{
    public string name;
    public TestDelegate testMethod;
    public ActionDelegate actionMethod;

    /// <summary>
    /// Holds a name, a test delegate and an action delegate together.
    /// </summary>
    public Action(string name, TestDelegate testMethod, ActionDelegate actionMethod)
    {
        this.name = name;
        this.testMethod = testMethod;
        this.actionMethod = actionMethod;
    }
}

// A structure that holds common fields for different menu buttons
public class ButtonInfo
{
    /// <summary>
    /// Base for all menu button data: the manager and the RectTransform the button is placed under.
    /// </summary>
    public ShManager manager;
    public RectTransform parent;

    public ButtonInfo(ShManager manager, RectTransform parent)
    {
        this.manager = manager;
        this.parent = parent;
    }
}

// A structure that holds a control function and the key that's mapped to it
public class ControlInfo : ButtonInfo
{
    public string function;
    public KeyInput keyInput;

    public ControlInfo(ShManager manager, RectTransform parent, KeyInput keyInput)
        : base(manager, parent)
    {
        this.keyInput = keyInput;
    }
}

// A structure that holds a crime that a player accuses
public class CrimeInfo : ButtonInfo
{
    public ShPlayer player;
    public ShOffense offense;

    /// <summary>
    /// Holds the offense and the player it is tied to.
    /// </summary>
    public CrimeInfo(ShManager manager, RectTransform parent, ShPlayer player, ShOffense offense)
        : base(manager, parent)
    {
        this.player = player;
        this.offense = offense;
    }
}

// A structure that holds a mission
public class MissionInfo : ButtonInfo
{
    public Mission mission;

    public MissionInfo(ShManager manager, RectTransform parent, Mission mission)
        : base(manager, parent)
    {
        this.mission = mission;
    }
}

// A structure that holds a phone call and its receivers
public class PhoneCallInfo : ButtonInfo
{
    public PhoneCall phoneCall;

    public PhoneCallInfo(ShManager manager, RectTransform parent, PhoneCall phoneCall)
        : base(manager, parent)
    {
        this.phoneCall = phoneCall;
    }
}

// A structure that holds a request item and its item
public class RequestItemInfo : ButtonInfo
{
    public RequestItem requestItem;

    public RequestItemInfo(ShManager manager, RectTransform parent, RequestItem requestItem)
        : base(manager, parent)
    {
        this.requestItem = requestItem;
    }
}

// A structure that holds a player and the actual request item that was requested by it
public class RequestInfo : ButtonInfo
{
    public ShPlayer player;
    public RequestItem requestItem;

    /// <summary>
    /// Unlike RequestItemInfo, this also holds the player who made the request.
    /// </summary>
    public RequestInfo(ShManager manager, RectTransform parent, ShPlayer player, RequestItem requestItem)
        : base(manager, parent)
    {
        this.player = player;
        this.requestItem = requestItem;
    }
}

// A structure that holds player item information
public class ItemInfo : ButtonInfo
{
    public ShInventoryItem invItem;
    public bool showValue;
    public ButtonType type;
    public ShPlayer myPlayer;

    public ItemInfo(ShManager manager, RectTransform parent, ShInventoryItem invItem, bool showValue, ButtonType type)
        : base(manager, parent)
    {
        this.invItem = invItem;
        this.showValue = showValue;
        this.type = type;
        // myPlayer is read from the client manager at construction and is not updated afterwards.
        myPlayer = manager.clManager.myPlayer;
    }
}

// A structure that holds player information
public class PlayerInfo : ButtonInfo
{
    public ShPlayer player;

    public PlayerInfo(ShManager manager, RectTransform parent, ShPlayer player)
        : base(manager, parent)
    {
        this.player = player;
    }
}

// A structure that holds resolution information
public class ResolutionInfo : ButtonInfo
{
    /// <summary>
    /// Values for one display mode choice.
    /// </summary>
    public int width;
    public int height;
    public int refreshRate;
    public bool fullscreen;

    public ResolutionInfo(ShManager manager, RectTransform parent, int width, int height, int refreshRate, bool fullscreen)
        : base(manager, parent)
    {
        this.width = width;
        this.height = height;
        this.refreshRate = refreshRate;
        this.fullscreen = fullscreen;
    }
}

// A structure that holds server information
public class ServerInfo : ButtonInfo
{
    public string serverName;
    public string address;
    /// <summary>
    /// players and max are bytes, so counts go up to 255.
    /// </summary>
    public byte players;
    public string status;
    public byte max;
    public int ping;

    public ServerInfo(ShManager manager, RectTransform parent, string serverName, string address, byte players, byte max, bool whitelist)
        : base(manager, parent)
    {
        this.serverName = serverName;
        this.address = address;
        this.players = players;
        this.max = max;
        // The whitelist flag is kept only as the status text "Private" or "Public".
        status = whitelist ? "Private" : "Public";
    }
}
