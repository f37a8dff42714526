/*
 * Server-side physics replication and pose history. While the body is awake, a coroutine sends
 * smooth pose updates to local non-controlling clients ten times a second and records each pose in
 * a bounded buffer. GetPastState interpolates that buffer to give the entity's pose at a network
 * time. A second loop re-checks the sector once a second, and SvForce applies impulses locally and
 * informs a controlling real player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class SvPhysical : SvDestroyable
{
    [SerializeField] protected ShPhysical physical;
    [NonSerialized] public ShEntity selfMarker;
    /// <summary>
    /// At ten updates a second, 32 states span about 3.2 seconds of movement.
    /// </summary>
    protected int stateBufferSize = 32;
    protected Queue<NetState> stateBuffer = new Queue<NetState>();

    public SvPhysical() { }

    public void PushStateUpdate(bool hard)
    {
        NetState newState = new NetState(Time.time, physical.GetPosition(), physical.GetRotation(), physical.GetStance());

        // A hard update also writes the new pose into the oldest buffered state.
        if (hard)
        {
            if (stateBuffer.Count > 0)
            {
                NetState temp = stateBuffer.Peek();
                temp.position = newState.position;
                temp.rotation = newState.rotation;
                temp.stance = newState.stance;
            }
        }

        stateBuffer.Enqueue(newState);
        
        // Dropping the oldest state keeps the buffer at no more than stateBufferSize entries.
        if (stateBuffer.Count > stateBufferSize)
            stateBuffer.Dequeue();
    }

    public bool GetPastState(float networkTime, out Vector3 position, out Quaternion rotation, out byte stance)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;
        stance = 0;
        // With an empty buffer it returns false with identity defaults.
        if (stateBuffer.Count == 0) return false;
        NetState older = stateBuffer.Peek();
        NetState newer = older;

        int count = 0;
        foreach (NetState temp in stateBuffer)
        {
            if (count == 0)
            {
                // With a single stored state, the live current pose acts as the newer end.
                if (stateBuffer.Count > 1)
                {
                    count++;
                    continue;
                }
                else
                    newer = new NetState(networkTime, physical.GetPosition(), physical.GetRotation(), physical.GetStance());
            }
            else
            {
                newer = temp;
            }

            // Stops at the first state at or after the requested time, or at the last state. For
            // example, states at 1.0 and 1.1 with time 1.05 give t = 0.5. Lerp and Slerp clamp t
            // to 0..1, so times outside the span return an end state.
            if (newer.timestamp >= networkTime || count == stateBuffer.Count - 1)
            {
                float length = newer.timestamp - older.timestamp;
                // The 0.01 floor avoids dividing by zero when two states share a timestamp.
                if (length < 0.01) length = 0.01f;

                float t = (networkTime - older.timestamp) / length;
                position = Vector3.Lerp(older.position, newer.position, t);
                rotation = Quaternion.Slerp(older.rotation, newer.rotation, t);
                // Stance is not blended; it comes from the older state.
                stance = older.stance;
                return true;
            }

            older = temp;
            count++;
        }

        return false;
    }

    public void SvForce(Vector3 force)
    {
        physical.positionRB.AddForce(force, ForceMode.Impulse);

        ShPlayer player = physical.ActiveController();
        // Only a real player controlling the body is sent the force; AI controllers are not.
        if (player && player.IsRealPlayer())
        {
            SendToPlayer(player, Channel.Reliable, ClPacket.Force, new object[] { force });
        }
    }

    protected virtual IEnumerator SendUpdatesToPlayers()
    {
        WaitForSeconds delay = new WaitForSeconds(1f / ShPhysical.sendRate);

        while (true)
        {
            yield return delay;

            // Sleeping bodies send and record nothing.
            if (!physical.positionRB.IsSleeping())
            {
                SendToLocalNonControlled(Channel.Unreliable, ClPacket.UpdateSmooth, new object[] { physical.ID, physical.GetPosition(), physical.GetRotation() });
                PushStateUpdate(false);
            }
        }
    }

    public override IEnumerator CheckLocalSectors()
    {
        // Runs the base sector check as a separate coroutine alongside this loop.
        StartCoroutine(base.CheckLocalSectors());

        WaitForSeconds delay = new WaitForSeconds(1f);

        while (true)
        {
            // Waits until a sector is assigned, then calls SameSector or NewSector depending on
            // whether the entity moved.
            if (sector != null)
            {
                Sector newSector = GetEntitySector();

                if (sector == newSector)
                {
                    SameSector(newSector);
                }
                else
                {
                    NewSector(newSector);
                }
            }

            yield return delay;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        StartCoroutine(SendUpdatesToPlayers());
    }

    protected override void ActivateParameters()
    {
        // Sized for six slots. This class fills slots 2 to 5 with pose and velocities, leaving 0
        // and 1 to the base call.
        if (activateArgs == null)
            activateArgs = new object[6];
        activateArgs[2] = entity.GetPosition();
        activateArgs[3] = entity.GetRotation();
        activateArgs[4] = physical.positionRB.velocity;
        activateArgs[5] = physical.positionRB.angularVelocity;
        base.ActivateParameters();
    }
}
