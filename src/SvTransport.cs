/*
 * Server-side vehicle rules on top of SvMovable: tip-over hazard damage, the explosion before a
 * dead vehicle respawns, returning abandoned vehicles, ownership changes and the extra activation
 * data clients read. Collisions refresh a timestamp that HazardDamage reads, and a coroutine
 * started on enable watches for abandonment.
 */
using System;
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(AudioSource))]
public abstract class SvTransport : SvMovable
{
	[SerializeField]
	protected ShTransport transport;

	[System.NonSerialized]
	public ShPlayer recentDriver;

	[System.NonSerialized]
	public byte initialState;
	public ShItem license;
	public MeshFilter meshFilter;

	private float collisionTime;




	public override void Initialize()
	{
		// The starting lock state is kept so SvSetOwner can restore it when ownership is cleared.
		initialState = transport.state;
		base.Initialize();
	}

	public override void HazardDamage()
	{
		// Touching something within the last 0.1 s while the up axis points less than 0.3 upward
		// (tilted past about 72°) counts as overturned and costs hazard damage.
		if (Time.time - collisionTime < 0.1f && movable.GetPositionT().up.y < 0.3f)
		{
			Damage(DamageIndex.Null, hazardDamage, null, null);
		}
		else
		{
			base.HazardDamage();
		}
	}

	protected void OnCollisionStay(Collision collision)
	{
		if (isActiveAndEnabled)
		{
			// Refreshed every physics step while in contact, so the 2-second hazard check sees a
			// recent time.
			collisionTime = Time.time;
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		StartCoroutine(AbandonedVehicle());
	}

	public override void PreRespawn()
	{
		SendToLocalPlayers(Channel.Reliable, ClPacket.Explode, transport.ID);
		ExplosionDamage(20, 1500, true, recentDriver);

		// A 10 m downward ray from 1 m above the vehicle on the default layer places a fire on the
		// ground.
		if (Physics.Raycast(transport.GetPosition() + Vector3.up, Vector3.down, out RaycastHit raycastHit, 10, MaskIndex.defaultMask))
		{
			svManager.AddNewEntity(transport.manager.firePrefab, transport.GetPlace(), raycastHit.point, Quaternion.identity, false);
		}
	}

	private bool IsAbandoned()
	{
		// Driverless and not locked.
		return !transport.ActiveController() && transport.state != TransportState.Locked;
	}

	private IEnumerator AbandonedVehicle()
	{
		bool timeStarted = false;
		float respawnTime = 0;
		WaitForSeconds delay = new WaitForSeconds(3);

		while (true)
		{
			// Every 3 seconds: a vehicle abandoned for 4 minutes is respawned if it is more than 5
			// m from where it started; a driver or a lock resets the timer.
			yield return delay;

			if (!timeStarted)
			{
				if (IsAbandoned())
				{
					timeStarted = true;
					respawnTime = Time.time + 4 * 60;
				}
			}
			else
			{
				if (!IsAbandoned())
				{
					timeStarted = false;
				}
				else if (Time.time > respawnTime)
				{
					if (transport.Distance(originalPosition) > 5)
					{
						Respawn();
					}
				}
			}
		}
	}

	protected override void ActivateParameters()
    {
        if (activateArgs == null)
        {
            // Allocated here first so the base call reuses the 9-slot array; slots 7 and 8 match
            // the state byte and rider block read by ClTransport.ClActivateEntity.
            activateArgs = new object[9];
        }

        activateArgs[7] = transport.state;
        activateArgs[8] = SerializeRiders();
        base.ActivateParameters();
    }

    protected byte[] SerializeRiders()
    {
        byte[] array = new byte[transport.riders.Length * Sizes.ID];

        int index = 0;

        for (int i = 0; i < transport.riders.Length; ++i)
        {
            ShPlayer player = transport.riders[i];
            // Empty seats are written as ID 0, each ID in network byte order.
            int ID = player ? player.ID : 0;
            ShManager.NetworkOrder(BitConverter.GetBytes(ID)).CopyTo(array, index);
            index += Sizes.ID;
        }

        return array;
    }

	public override void SvSetOwner(ShPlayer buyer)
	{
		if (buyer && !buyer.ownedTransports.Contains(transport))
		{
			buyer.ownedTransports.Add(transport);
			SendToPlayer(buyer, Channel.Reliable, ClPacket.TransportOwner, transport.ID);
		}

		// A buyer locks the vehicle, a null buyer restores the initial state, and all local
		// players get the new state.
		transport.state = buyer ? TransportState.Locked : initialState;
		SendToLocalPlayers(Channel.Reliable, ClPacket.TransportState, transport.ID, transport.state);
	}
}
