/*
 * Serializable records for player saves and gameplay settings: saved player state, wearable
 * choices, weapon parts, gangs, crime types with derived penalties, stat messages, stance
 * settings, damage types, timed effects, item options with a chance and count range, and stored
 * body poses.
 */
using UnityEngine;
using System;

[Serializable]
public sealed class PlayerData
{
	public string saveVersion;
	public string username;
	public int passhash;
	public int skinEntityIndex;
	public Vector3 position;
	public Quaternion rotation;
	public byte placeIndex;
	public byte jobIndex;
	public float jailTimeLeft;
	/// <summary>
	/// Items, wearables, offenses and apartment contents are held as raw byte arrays in the save
	/// record.
	/// </summary>
	public byte[] myItems;
	public byte[] wearables;
	public byte[] offenses;
	public int equipableIndex;
	public int bankBalance;
	public float health;
	public float[] stats;
	public float addictionRate;
	public bool ownedApartment;
	public byte[] apartmentEntities;

	public PlayerData()
	{

	}
}
[Serializable]
public class WearableOptions
{
    public ShWearable[] options;
}
[Serializable]
public class Weapon
{
	public GameObject weaponPrefab;
	public Transform transform;
	public ParticleSystem particles;

	public Weapon()
	{

	}
}
[Serializable]
public sealed class Gang
{
	public byte gangIndex;
	public byte jobIndex;
	public Color gangColor;

	public Gang()
	{
	}
}
[Serializable]
public sealed class CrimeType
{
	public byte index;
	public string crimeName;
	public float repeatDelay;
	public int fine;
	public float timeLimit;
	public float jailtime;

	public CrimeType(byte index, string crimeName, float repeatDelay, float jailtime)
	{
		this.index = index;
		this.crimeName = crimeName;
		this.repeatDelay = repeatDelay;
		this.jailtime = jailtime;
		// Penalties derive from jailtime: e.g. jailtime 30 gives fine 120 and timeLimit 60; the
		// int cast truncates, so jailtime 2.6 gives fine 10.
		fine = (int)(jailtime * 4);
		timeLimit = jailtime * 2;
	}
}
public static class StatsIndex
{
	public const byte Hunger = 0;
	public const byte Thirst = 1;
	public const byte Energy = 2;
	public const byte Addiction = 3;

	/// <summary>
	/// One message per stat, in the order of the constants above, so StatsIndex values index it
	/// directly.
	/// </summary>
	public static string[] Message = 
	{
		"You're hungry, find something to eat",
		"You're thirsty, get something to drink",
		"You're tired, find soda, coffee, or hard drugs",
		"You need drugs or alcohol, don\'t get too addicted"
	};
}
/// <summary>
/// Unlike most types here it lacks Serializable, so Unity will not save it as a field.
/// </summary>
public sealed class StanceType
{
	public byte index;
	public float capsuleHeight;
	public Vector3 offset;
	public float input;
	public bool setable;
	public bool functional;
	public bool ragdoll;

	public StanceType(byte index, float capsuleHeight, Vector3 offset, float input, bool setable, bool functional, bool ragdoll)
	{
		this.index = index;
		this.capsuleHeight = capsuleHeight;
		this.offset = offset;
		this.input = input;
		this.setable = setable;
		this.functional = functional;
		this.ragdoll = ragdoll;
	}
}
[Serializable]
public sealed class DamageType
{
	public DamageIndex index;
	public float fallChance;
	public DamageType() 
	{
	}
}
[Serializable]
public class PlayerEffect
{
	public float maxTime;
	/// <summary>
	/// Only maxTime is serialized; active and expire are runtime state.
	/// </summary>
	[NonSerialized] public bool active;
	[NonSerialized] public float expire;

	public PlayerEffect(float maxTime)
	{
		this.maxTime = maxTime;
	}
}
[Serializable]
public class ItemOption
{
	public ShItem option;
	public float chance;
	public int minCount;
	public int maxCount;

	public ItemOption() 
	{
	}
}
public class BodyPart
{
	public Transform transform;

    /// <summary>
    /// A saved position and rotation kept beside transform; nothing here writes them back.
    /// </summary>
    public Vector3 storedPosition;
    public Quaternion storedRotation;

    public BodyPart() 
    {
    }
}
