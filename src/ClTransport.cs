/*
 * Client-side view of a vehicle: it offers the local player's interaction actions, mirrors the
 * state and seats received from the server, and drives smoke, fire, engine sound and lights. Each
 * action pairs a test, which reads the shared ShTransport and the local player, with a handler
 * that only sends a request packet, so the server decides the outcome. Seat data arrives in
 * ClActivateEntity as a byte block that DeserializeRiders splits per seat. MoveEffects runs every
 * frame and switches between MoveOn and MoveOff, and the running flag makes the start and stop
 * steps happen once per transition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public abstract class ClTransport : ClMovable
{
    [SerializeField]
    protected ShTransport transport;

    public GameObject hideInterior;
    public Transform engineTransform;
    [SerializeField]
    private int gears = 1;
    [SerializeField]
    private float gearRatio = 2;
    public Light[] lights;
    [SerializeField]
    public AudioSource engineSound;

    [System.NonSerialized]
    public GameObject smokeObject;
    [System.NonSerialized]
    public GameObject fireObject;

    /// <summary>
    /// Eases toward a target each frame in MoveOn and sets engine pitch directly and volume divided
    /// by gearRatio; set back to 0 when the engine starts.
    /// </summary>
    protected float currentRPM;
    /// <summary>
    /// True between an engine start in MoveOn and the stop in MoveOff, so sound and lights change
    /// only on transitions.
    /// </summary>
    protected bool running;



    /// <summary>
    /// Added after the base actions; each entry's test decides whether it is offered, and its
    /// handler sends the request.
    /// </summary>
    public override void RefreshActions()
    {
        base.RefreshActions();
        actions.Add(new Action("Drive", DriveTest, DriveAction));
        actions.Add(new Action("Passenger", PassengerTest, PassengerAction));
        actions.Add(new Action("Get Out", GetOutTest, GetOutAction));
        actions.Add(new Action("Lock", LockTest, LockAction));
        actions.Add(new Action("Unlock", UnlockTest, UnlockAction));
        actions.Add(new Action("Steal", StealTest, StealAction));
        actions.Add(new Action("Repair", RepairTest, RepairAction));
    }

    public void Explode()
    {
        // The explosion effect is spawned at the vehicle and destroyed after 5 seconds.
        Destroy(Instantiate(clManager.explosionPrefab, entity.GetPosition(), entity.GetRotation()), 5);
    }

    public override void Initialize()
    {
        // Smoke and fire are parented to the engine transform without keeping world position, so
        // they sit at the engine; ClUpdateHealth switches them on and off.
        smokeObject = Instantiate(clManager.smokePrefab, engineTransform, false);
        fireObject = Instantiate(clManager.firePrefab, engineTransform, false);
        
        base.Initialize();
    }

    public void ClVehicleState(byte state)
    {
        transport.state = state;
    }

    protected bool DriveTest()
    {
        // Owners can drive a locked transport too.
        return (transport.state == TransportState.Unlocked || clManager.myPlayer.ownedTransports.Contains(transport)) && !clManager.myPlayer.IsHandcuffed()
            && !transport.IsDead() && !clManager.myPlayer.curTransport && !transport.ActiveController();
    }

    protected void DriveAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.Drive, transport.ID);
    }

    protected bool StealTest()
    {
        // Offered only where the player could not simply drive: not unlocked, not owned, no
        // driver, player not handcuffed, and at least one lockpick held.
        return transport.state != TransportState.Unlocked && !clManager.myPlayer.ownedTransports.Contains(transport) && !transport.ActiveController()
            && !clManager.myPlayer.IsHandcuffed() && clManager.myPlayer.MyItemCount(transport.manager.lockpick.index) > 0;
    }

    protected void StealAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.StealTransport, entity.ID);
    }

    protected bool PassengerTest()
    {
        // Passenger seats need the same access as driving (unlocked or owned), plus a free seat
        // other than the first.
        if (transport.state == TransportState.Unlocked || clManager.myPlayer.ownedTransports.Contains(transport))
        {
            if (!clManager.myPlayer.IsRestrained() && !transport.IsDead() && !clManager.myPlayer.curTransport)
            {
                if (transport.EmptyPassenger(out _))
                {
                    return true;
                }
            }
        }

        return false;
    }

    protected void PassengerAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.Passenger, entity.ID);
    }

    protected bool GetOutTest()
    {
        // The first check guards against having no current transport before comparing it with this
        // one.
        return clManager.myPlayer.curTransport && !clManager.myPlayer.IsRestrained() && clManager.myPlayer.curTransport == transport;
    }

    protected void GetOutAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.ExitTransport);
    }

    protected bool LockTest()
    {
        return transport.state == TransportState.Unlocked && clManager.myPlayer.ownedTransports.Contains(transport);
    }

    protected bool UnlockTest()
    {
        return transport.state == TransportState.Locked && clManager.myPlayer.ownedTransports.Contains(transport);
    }

    protected void LockAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.SetTransport, entity.ID, TransportState.Locked);
    }

    protected void UnlockAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.SetTransport, entity.ID, TransportState.Unlocked);
    }

    protected override bool BuyEntityTest()
    {
        // Buying is offered only in the ForSale state.
        return transport.state == TransportState.ForSale;
    }

    protected bool RepairTest()
    {
        // Repair applies only to a dead vehicle and needs at least one toolkit in the player's
        // inventory.
        return transport.IsDead() && clManager.myPlayer.MyItemCount(transport.manager.toolkit.index) > 0;
    }

    protected void RepairAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.Repair, entity.ID);
    }

    public bool PlayerControlled()
    {
        return transport.ActiveController() == clManager.myPlayer;
    }

    public override void ClActivateEntity(NetworkReader reader)
    {
        base.ClActivateEntity(reader);
        // Read order must match what the server appends after the base arguments: the state byte,
        // then the rider block.
        transport.state = reader.ReadByte();

        DeserializeRiders(reader.ReadBytesAndSize());
    }

    protected void DeserializeRiders(byte[] array)
    {
        // A null block leaves the current riders untouched.
        if (array == null)
        {
            return;
        }

        byte[] temp = new byte[Sizes.ID];

        for (int i = 0; i < transport.riders.Length; ++i)
        {
            // Each seat owns a Sizes.ID-byte chunk starting at i * Sizes.ID, converted from
            // network order and looked up by ID; the server writes 0 for an empty seat. The block
            // must hold at least riders.Length chunks.
            Array.ConstrainedCopy(array, i * Sizes.ID, temp, 0, Sizes.ID);
            transport.riders[i] = entity.manager.FindByID<ShPlayer>(BitConverter.ToInt32(ShManager.NetworkOrder(temp), 0));
        }
    }

    public override void ClUpdateHealth(float newHealth, bool activate)
    {
        base.ClUpdateHealth(newHealth, activate);

        // Below half of maxStat a living vehicle smokes: with maxStat 1000, health 400 shows smoke
        // and 600 hides it. Fire is shown only once dead.
        if (!movable.IsDead())
        {
            if (newHealth < movable.maxStat * 0.5f)
            {
                if (!smokeObject.activeSelf)
                {
                    smokeObject.SetActive(true);
                }
            }
            else if (newHealth >= movable.maxStat * 0.5f)
            {
                if (smokeObject.activeSelf)
                {
                    smokeObject.SetActive(false);
                }
            }

            fireObject.SetActive(false);
        }
        else
        {
            smokeObject.SetActive(false);
            fireObject.SetActive(true);
        }
    }

    public override void PlayHitEffect(RaycastHit hit)
    {
        transport.manager.sparksBuffer.Execute(hit, transport.GetParent());
    }

    public override IEnumerator MoveEffects()
    {
        // Runs once per frame for the object's lifetime; the engine runs only while the vehicle is
        // alive and has a driver.
        while (true)
        {
            if (!transport.IsDead() && transport.ActiveController())
            {
                MoveOn();
            }
            else
            {
                MoveOff();
            }

            yield return null;
        }
    }

    public virtual void MoveOn()
    {
        // First frame after starting: the engine sound starts and RPM ramps up from 0.
        if (!running)
        {
            running = true;
            currentRPM = 0;
            engineSound.Play();
        }

        // The gear count splits the speed range into equal bands and rpm climbs within each band,
        // dropping at each shift. With gears 4 and gearRatio 2, speed fraction 0.3 falls in gear
        // ceil(1.2) = 2 with band top 0.5, so rpm = 1 + 2 × 0.6 = 2.2. At rest the gear is held at
        // 1 and rpm is 1.
        float normRPM = Mathf.Abs(transport.normalizedVelocity);

        float gear = Mathf.Max(1, Mathf.Ceil(normRPM * gears));
        float rpm = 1 + gearRatio * (normRPM / (gear / gears));

        // Moves a deltaTime fraction of the gap each frame, so RPM lags the target instead of
        // jumping between gears.
        currentRPM += (rpm - currentRPM) * Time.deltaTime;

        engineSound.volume = currentRPM / gearRatio;
        engineSound.pitch = currentRPM;

        // Lights follow lights[0], so the array needs at least one entry; when they disagree with
        // the time of day, all are flipped, leaving them on only at night.
        if (transport.manager.dayTime == lights[0].enabled)
        {
            foreach (Light light in lights)
            {
                light.enabled = !light.enabled;
            }
        }
    }

    public virtual void MoveOff()
    {
        if (running)
        {
            running = false;

            // Lights go off only on the transition out of running.
            foreach (Light light in lights)
            {
                light.enabled = false;
            }

            engineSound.Stop();
        }
    }
}
