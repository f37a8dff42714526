/*
 * Shared numbering for the game: input and gameplay enums, network channel ids, one-byte message
 * ids for each direction, job, crime, stance and AI state numbers, field sizes, Unity layers and
 * their bitmasks, and Opus application values. ClPacket ids go out from the server, as in
 * BattleRoyale's SendToAll calls, while the Packets enum names client requests that are cast to
 * byte for SendToServer. Most groups are static classes of const bytes or ints rather than enums,
 * so they are used without casts.
 */
using Opus;
using UnityEngine;

/// <summary>
/// Parameterless callbacks: one returns nothing and one returns a yes/no test result.
/// </summary>
public delegate void ActionDelegate();
public delegate bool TestDelegate();

/// <summary>
/// These enums take their values from declaration order starting at 0, so inserting or reordering
/// members changes every later value.
/// </summary>
public enum TypingState { None, Local, Global, Other };
public enum Direction { Longitude, Latitude };
public enum ConsumableIndex { Food, Drink, Drug, Medical};
/// <summary>
/// 35 actions numbered by position, from Fire as 0 to Screenshot as 34.
/// </summary>
public enum Key
{
	Fire,
	Zoom,
	Use,
	Forward,
	Backward,
	YawLeft,
	YawRight,
	Left,
	Right,
	Jump,
	Slow,
	Fast,
	Crouch,
	Item1,
	Item2,
	Item3,
	Item4,
	Hands,
	Surrender,
	Reload,
	VoiceChat,
	GlobalChat,
	LocalChat,
	MissonMenu,
	CycleCamera,
	Map,
	CameraUp,
	CameraDown,
	CameraLeft,
	CameraRight,
	CameraIn,
	CameraOut,
	CameraZoomIn,
	CameraZoomOut,
	Screenshot,
}
/// <summary>
/// These enums are ordered the same way: e.g. Grip.Phone is 7, and so is WearableType.Hands.
/// </summary>
public enum ButtonType {Mine, Others, Sellable, Buyable, Disabled, Unequipped, Equipped}
public enum Grip{None, Surrender, Arrested, Pistol, Rifle, Shotgun, TwoHand, Phone}
public enum WearableType{Head, Face, Body, Back, Armor, Legs, Feet, Hands}
public enum PlayerType{Normal, Boss, Merchant}
/// <summary>
/// Null is 0, which is also the default of a DamageIndex field.
/// </summary>
public enum DamageIndex{Null, Melee, Gun, Explosion, Collision, Stun}
public enum CameraMode{FirstPerson, ThirdPerson, Static}

/// <summary>
/// Static fields, not constants, so they can be assigned at run time; each reads 0 until set.
/// </summary>
public static class Channel
{
	public static int Reliable;
    public static int Unsequenced;
    public static int Unreliable;
    public static int Fragmented;
}
/// <summary>
/// Server-to-client message ids; BattleRoyale sends CounterUpdate and GameMessage this way. 62 and
/// 63 are not assigned.
/// </summary>
public static class ClPacket
{
    public const byte VoiceChat					=  0;
	public const byte UpdateTime				=  1;
	public const byte AddEntity					=  2;
	public const byte DestroyEntity				=  3;
	public const byte DeactivateEntity			=  4;
	public const byte ActivateEntity			=  5;
    public const byte UpdateHard				=  6;
    public const byte UpdateSmooth				=  7;
	public const byte SetJob					=  8;
	public const byte Murder					=  9;
    public const byte GameMessage				= 10; 
    public const byte TransferItem				= 11; 
    public const byte View						= 12; 
    public const byte Searching					= 13; 
	public const byte Shopping					= 14;
    public const byte ShowTradeInventory		= 15; 
    public const byte ShowSearchedInventory		= 16;
	public const byte SetEquipable				= 17;
	public const byte SetWearable				= 18;
    public const byte OtherConfirmed			= 19;
    public const byte SelfFinalized				= 20;
    public const byte OtherFinalized			= 21;
	public const byte FinishTrade				= 22;
    public const byte UpdateShopValue			= 23; 
	public const byte Fire                      = 24;
	public const byte EnterTransport			= 25;
	public const byte ExitTransport				= 26;
    public const byte TransportState			= 27;
    public const byte TransportOwner			= 28;
	public const byte UpdateHealth				= 29;
	public const byte HandsUp					= 30;
	public const byte ShowCrimes				= 31;
	public const byte DestroyMenu				= 32;
	public const byte ClearCrimes				= 33;
	public const byte AddCrime					= 34;
	public const byte SetAdmin					= 35;
	public const byte Spawn						= 36;
	public const byte Effect					= 37;
	public const byte Stat						= 38;
	public const byte Jail						= 39;
	public const byte ShowATMMenu				= 40;
	public const byte UpdateBalance				= 41;
	public const byte GlobalChatMessage			= 42;
	public const byte LocalChatMessage			= 43;
	public const byte Reload					= 44;
	public const byte Timer						= 45;
	public const byte StopTimer					= 46;
	public const byte Repair					= 47;
	public const byte SetSiren					= 48;
	public const byte FailPassword				= 49;
	public const byte ServerInfo				= 50;
	public const byte JailScores				= 51;
	public const byte Jump						= 52;
	public const byte Stance					= 53;
	public const byte SetParent					= 54;
	public const byte Explode					= 55;
	public const byte SerializedItems			= 56;
	public const byte SerializedWearables		= 57;
	public const byte SerializedOffenses		= 58;
	public const byte Timescale					= 59;
	public const byte StartVote 				= 60;
	public const byte VoteUpdate				= 61;
	public const byte CounterUpdate				= 64;
	public const byte Reset						= 65;
	public const byte SetVault					= 66;
	public const byte SetTerritory				= 67;
	public const byte TerritoryStats			= 68;
	public const byte CloneInterior				= 69;
	public const byte ApartmentOwner			= 70;
	public const byte DestroyApartment			= 71;
	public const byte ProgressMenu				= 72;
	public const byte RequestAdd				= 73;
	public const byte RequestRemove				= 74;
	public const byte ShowFunctionMenu			= 75;
	public const byte CloseFunctionMenu			= 76;
	public const byte Force						= 77;
}
/// <summary>
/// Client-to-server message ids; as a byte enum, each is cast to byte when sent, as
/// Mission.StartVote and PhoneCall.SendCall do. 2 is not assigned.
/// </summary>
public enum Packets : byte
{
	CreateCharacter			= 0,
	LoadCharacter			= 1,
	Fire					= 3,
	TransferView			= 4,
	TransferSearch			= 5,
	TransferShop			= 6,
	TransferTrade			= 7,
	View					= 8,
	Rob						= 9,
	Collect					= 10,
	StopInventory			= 11,
	Drop					= 12,
	TradeRequest			= 13,
	FinalizeTrade			= 14,
	ConfirmTrade			= 15,
	GetItemValue			= 16,
	CheckHit				= 17,
	Reload					= 18,
	ExitTransport			= 19,
	Drive					= 20,
	Passenger				= 21,
	SetTransport			= 22,
	GetEntityValue			= 23,
	BuyEntity				= 24,
	BuyFurniture			= 25,
	HandsUp					= 26,
	ShowCrimes				= 27,
	Search					= 28,
	Shop					= 29,
	GetJob					= 30,
	QuitJob					= 31,
	Restrain				= 32,
	Unrestrain				= 33,
	Free					= 34,
	Ticket					= 35,
	UpdateInput				= 36,
	UpdatePlayer			= 37,
	UpdateTransport			= 38,
	UpdateRotation			= 39,
	Jump					= 40,
	Embark					= 41,
	Disembark				= 42,
	PlaceInJail				= 43,
	AccessATM				= 44,
	Deposit					= 45,
	Withdraw				= 46,
	LocalMessage			= 47,
	GlobalMessage			= 48,
	Repair					= 49,
	Process					= 50,
	SetSiren				= 51,
	TrySetEquipable			= 52,
	StartVote				= 53,
	VoteYes					= 54,
	Consume					= 55,
	DrugTest				= 56,
	Suicide					= 57,
	Stance					= 58,
	EnterPlace				= 59,
	ExitPlace				= 60,
	VoiceChat				= 61,
	Timescale				= 62,
	Kick					= 63,
	Ban						= 64,
	Arrest					= 65,
	Teleport				= 66,
	RemoveJob				= 67,
	BombVault				= 68,
	SellApartment			= 69,
	Invite					= 70,
	KickOut					= 71,
	StealTransport			= 72,
	RemoveEntity			= 73,
	RepositionEntity		= 74,
	RequestAdd				= 75,
	AcceptRequest			= 76,
	DenyRequest				= 77,
	SetWearable				= 78,
	FunctionKey				= 79,
	DeliverItem				= 80,
	SendCall				= 81
}
/// <summary>
/// Its own ids starting at 0, overlapping the numbers used by ClPacket and Packets.
/// </summary>
public static class MasterPacket
{
	public const byte Info        = 0;
	public const byte PlayerCount = 1;
}
public static class Connection
{
    public const int Error = 0;
    public const int Serverside = -1;
}

/// <summary>
/// Internal, so it is visible only inside this assembly; the other classes here are public.
/// </summary>
internal static class MoveMode
{
    public const byte Normal = 0;
    public const byte Slow = 1;
    public const byte Fast = 2;
}
/// <summary>
/// Byte job ids 0 to 11.
/// </summary>
public static class JobIndex
{
	public const byte Citizen = 0;
	public const byte Criminal = 1;
	public const byte Prisoner = 2;
	public const byte Police = 3;
	public const byte Paramedic = 4;
	public const byte Firefighter = 5;
	public const byte GangsterRed = 6;
	public const byte GangsterGreen = 7;
	public const byte GangsterBlue = 8;
	public const byte Mayor = 9;
	public const byte DeliveryDriver = 10;
	public const byte TaxiDriver = 11;
}
/// <summary>
/// 0 is Null, so actual crimes run from 1 to 14.
/// </summary>
public static class CrimeIndex
{
	public const byte Null = 0;
	public const byte Obstruction = 1;
	public const byte Intoxication = 2;
	public const byte Intimidation = 3;
	public const byte DUI = 4;
	public const byte IllegalContraband = 5;
	public const byte GrandTheftAuto = 6;
	public const byte Robbery = 7;
	public const byte Assault = 8;
	public const byte PrisonBreak = 9;
	public const byte ArmedAssault = 10;
	public const byte Demolition = 11;
	public const byte GrandLarceny = 12;
	public const byte Murder = 13;
	public const byte NoLicense = 14;
}
/// <summary>
/// Licence ids start at 0, unlike CrimeIndex, which reserves 0 for Null.
/// </summary>
public static class LicenceIndex
{
	public const byte Gun = 0;
	public const byte Drivers = 1;
	public const byte Pilots = 2;
}
/// <summary>
/// NetState's default constructor starts with Stand (0).
/// </summary>
public static class StanceIndex
{
	public const byte Stand			= 0;
	public const byte Crouch		= 1;
	public const byte Sit			= 2;
	public const byte KnockedDown	= 3;
	public const byte Recovering	= 4; 
	public const byte KnockedOut	= 5;
}
/// <summary>
/// AI states as ints; several come in pairs, a state and its Chase form, e.g. Attack 9 and
/// ChaseAttack 10.
/// </summary>
public static class StateIndex
{
	public const int Null				= 0;
	public const int Unstuck			= 1;
	public const int PullOver			= 2;
	public const int Freeze				= 3;
	public const int Flee				= 4;
	public const int Arrested			= 5;
	public const int Waypoint			= 6;
	public const int Stop				= 7;
	public const int Drive				= 8;
	public const int Attack				= 9;
	public const int ChaseAttack		= 10;
	public const int Rob				= 11;
	public const int ChaseRob			= 12;
	public const int Wait				= 13;
	public const int Revive				= 14;
	public const int ChaseRevive		= 15;
	public const int Extinguish			= 16;
	public const int ChaseExtinguish	= 17;
}
/// <summary>
/// Widths in bytes: time, id, index, count and value are each 4, the same as a float, and a double
/// is 8.
/// </summary>
public static class Sizes
{
	public const int Time 		= 4;
	public const int ID 		= 4;
	public const int Index 		= 4;
	public const int Count 		= 4;
	public const int Value 		= 4;

	public const int Byte 		= 1;
	public const int Float 		= 4;
	public const int Double 	= 8;
}
public static class EffectIndex
{
	public const byte Intoxicated = 0;
	public const byte Flashed = 1;
}
public static class LightColor
{
	public const int Red		= 0;
	public const int Yellow		= 1;
	public const int Green		= 2;
}
/// <summary>
/// Here and in VaultState, 0 is the open or unlocked state, so a fresh byte field starts there.
/// </summary>
public static class TransportState
{
	public const byte Unlocked = 0;
	public const byte Locked = 1;
	public const byte ForSale = 2;
}
public static class VaultState
{
	public const byte Open = 0;
	public const byte Locked = 1;
	public const byte Bombing = 2;
}
public static class HitboxIndex
{
	public const int Body = 0;
    public const int Head = 1;
}
/// <summary>
/// Unity layer numbers; each matching mask in MaskIndex is 1 shifted left by the layer, e.g.
/// physicalLayer 10 gives 1 &lt;&lt; 10 = 1024.
/// </summary>
public static class LayerIndex
{
	public const int defaultLayer = 0;
	public const int junctionLayer = 1;
	public const int firstPersonLayer = 2;
	public const int UILayer = 5;
	public const int onlyRaycastLayer = 8;
	public const int playerLayer = 9;
	public const int physicalLayer = 10;
	public const int simpleLayer = 11;
	public const int mapLayer = 12;
}
/// <summary>
/// Combined masks OR single-layer bits: hardMask is 1 | 1024 = 1025 (default and physical),
/// hitscanMask is 1 + 256 + 512 + 1024 = 1793, and entityJunctionMask is 2 + 512 + 1024 = 1538.
/// </summary>
public static class MaskIndex
{
	public const int defaultMask = 1 << 0;
    public const int junctionMask = 1 << 1;
    public const int firstPersonMask = 1<<2;
    public const int onlyRaycastMask = 1 << 8;
    public const int playerMask = 1 << 9;
    public const int physicalMask = 1 << 10;
    public const int hardMask = defaultMask | physicalMask;
    public const int hitscanMask = defaultMask | onlyRaycastMask | playerMask | physicalMask;
    public const int entityJunctionMask = junctionMask | playerMask | physicalMask;
}
/// <summary>
/// -1 has every bit set, so walkableMask accepts all layers, while drivableMask is bit 3 alone,
/// value 8.
/// </summary>
public static class WaypointIndex
{
	public const int walkableMask = -1;
    public const int drivableMask = 1 << 3;
}
/// <summary>
/// A separate numbering from JobIndex with no Prisoner, so the same job differs: Police is 3 in
/// JobIndex but 2 here.
/// </summary>
public static class RandomIndex
{
	public const int Citizen			= 0;
	public const int Criminal			= 1;
	public const int Police				= 2;
	public const int Paramedic			= 3;
	public const int Firefighter		= 4;
	public const int GangsterRed		= 5;
	public const int GangsterGreen		= 6;
	public const int GangsterBlue		= 7;
}
/// <summary>
/// Vote kinds; Mission.StartVote sends Mission (0) followed by the mission index.
/// </summary>
public static class VoteIndex 
{
	public const byte Mission = 0; 
	public const byte Kick = 1; 
}

/// <summary>
/// Seat 0 is the driver's; no other seats are named.
/// </summary>
public static class Seat
{
    public const byte Driver = 0;
};

namespace Opus 
{
    /// <summary>
    /// Files importing both Opus and UnityEngine must qualify Application, since both namespaces
    /// declare a type with that name.
    /// </summary>
    public static class Application
    {
        public const int Voip                   = 2048;
        public const int Audio                  = 2049;
        public const int Restricted_LowLatency  = 2051;
    }
}
