/*
 * Server-side authority for a movable: it applies and broadcasts damage and healing, runs timed
 * coroutines for hazard damage and respawning, turns collisions into damage for the movable and
 * its controller, and checks client position reports. ShMovable starts CheckHazardDamage on spawn
 * and RespawnDelay on death. For AI controllers, MoveNavPath and MoveWaypointPath walk the
 * controller's route and hand each next point, with the one after it, to the subclass's MoveTo.
 */
using System.Collections;
using UnityEngine;

public abstract class SvMovable : SvPhysical
{
    [SerializeField]
    protected ShMovable movable;
    [SerializeField]
    private bool waterDamage;

    [System.NonSerialized]
    public float respawnDelay = 10;

    protected float hazardDamage;



    public override void Initialize()
    {
        // Each hazard tick costs 10% of maxStat, so a movable with maxStat 500 loses 50 per tick.
        hazardDamage = movable.maxStat * 0.1f;
        base.Initialize();
    }

    public IEnumerator CheckHazardDamage()
    {
        WaitForSeconds delay = new WaitForSeconds(2);

        // A 2-second grace after spawn, then one check every 2 seconds until death ends the loop.
        yield return delay;

        while (!movable.IsDead())
        {
            HazardDamage();
            yield return delay;
        }
    }

    public virtual void HazardDamage()
    {
        // Water hurts only where waterDamage is set; falling below y = -1000 always hurts.
        if ((waterDamage && movable.isUnderwater) || (movable.GetPosition().y < -1000))
        {
            Damage(DamageIndex.Null, hazardDamage, null, null);
        }
    }

    public override void Damage(DamageIndex type, float amount, ShPlayer attacker, Collider collider)
    {
        base.Damage(type, amount, attacker, collider);
        // Every health change is sent to local players and self so their effects match.
        SendToLocalAndSelf(Channel.Reliable, ClPacket.UpdateHealth, movable.ID, movable.health);
    }

    public override void Heal(float amount)
    {
        base.Heal(amount);
        SendToLocalAndSelf(Channel.Reliable, ClPacket.UpdateHealth, movable.ID, movable.health);
    }

    public IEnumerator RespawnDelay()
    {
        float respawnTime = Time.time + respawnDelay;
        WaitForSeconds delay = new WaitForSeconds(1);

        // Checks once a second against respawnDelay (10 seconds by default); if the movable is
        // revived first, the loop ends without respawning.
        while (movable.IsDead())
        {
            if (Time.time >= respawnTime)
            {
                PreRespawn();
                Respawn();
                yield break;
            }

            yield return delay;
        }
    }

    public virtual void PreRespawn()
    {

    }

    /// <summary>
    /// Random-spawn vehicles are removed rather than returned. Dead ones get a Spawn message
    /// before the local Spawn at the original place. Living ones are only moved back.
    /// </summary>
    public virtual void Respawn()
    {
        if (randomSpawn)
        {
            Despawn();
        }
        else if (movable.IsDead())
        {
            SendToLocalAndSelf(Channel.Reliable, ClPacket.Spawn, movable.ID, originalPosition, originalRotation, GetOriginalParentIndex());
            movable.Spawn(originalPosition, originalRotation, originalParent);
        }
        else
        {
            ResetOriginal();
        }
    }

    public void ResetOriginal()
    {
        SvReset(originalPosition, originalRotation, GetOriginalParentIndex());
    }

    protected void OnCollisionEnter(Collision collision)
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        // Closing speed along the contact normal; only the part above collisionDamageMinimum
        // counts, so 12 with a minimum of 5 leaves 7.
        float f = Vector3.Dot(collision.relativeVelocity, collision.contacts[0].normal);

        if (f > movable.manager.collisionDamageMinimum)
        {
            f -= movable.manager.collisionDamageMinimum;

            ShPlayer attacker;
            float massRatio;
            ShTransport transport = collision.collider.GetComponent<ShTransport>();

            if (transport)
            {
                attacker = transport.svTransport.recentDriver;
                // A heavier transport hits harder, up to 4× the base damage, and its recent driver
                // is credited.
                massRatio = Mathf.Min(transport.positionRB.mass / movable.positionRB.mass, 4);
            }
            else
            {
                attacker = null;
                massRatio = 1;
            }

            float dmgAmount = massRatio * movable.manager.collisionDamageScalar * f;
            Damage(DamageIndex.Collision, dmgAmount, attacker, null);

            ShPlayer activeController = movable.ActiveController();

            if (activeController && activeController != movable)
            {
                // The controller takes 30% of the vehicle's damage, and only when that exceeds 10%
                // of their own maxStat.
                dmgAmount *= 0.3f;

                if (dmgAmount > activeController.maxStat * 0.1f)
                {
                    activeController.svPlayer.Damage(DamageIndex.Collision, dmgAmount, null, null);
                }
            }
        }
    }

    protected override void ActivateParameters()
    {
        // Created only if a subclass has not already allocated a larger array; slot 6 carries
        // health.
        if (activateArgs == null)
        {
            activateArgs = new object[7];
        }

        activateArgs[6] = movable.health;
        base.ActivateParameters();
    }

    public void SvUpdateMovable(Vector3 position, Quaternion rotation)
    {
        // A reported position within current speed plus 1 m of the server's is smoothed toward; a
        // farther jump is rejected and the movable is relocated to its server transform.
        if (movable.Distance(position) < movable.positionRB.velocity.magnitude + 1)
        {
            movable.SmoothTransform(position, rotation);
        }
        else
        {
            SvRelocate(movable.GetPositionT());
        }
    }

    public bool MoveNavPath()
    {
        SvPlayer svPlayer = movable.ActiveController().svPlayer;
        int cornerCount = svPlayer.navPath.GetCornersNonAlloc(svPlayer.corners);

        // Returns false once every corner is passed. The following corner is clamped to the last,
        // so nextNext stays valid at the end.
        if (svPlayer.cornerIndex >= cornerCount)
        {
            return false;
        }
        else
        {
            Vector3 corner = svPlayer.corners[svPlayer.cornerIndex];

            if (movable.Distance(corner) > svPlayer.waypointRange)
            {
                int nextCornerIndex = Mathf.Min(svPlayer.cornerIndex + 1, cornerCount - 1);
                MoveTo(corner, svPlayer.corners[nextCornerIndex]);
            }
            else
            {
                svPlayer.cornerIndex++;
            }

            return true;
        }
    }

    public void MoveWaypointPath()
    {
        SvPlayer svPlayer = movable.ActiveController().svPlayer;

        // Within waypointRange the route advances instead of moving this step.
        if (movable.Distance(svPlayer.nextWaypoint.t.position) > svPlayer.waypointRange)
        {
            MoveTo(svPlayer.nextWaypoint.t.position, svPlayer.nextNextWaypoint.t.position);
        }
        else
        {
            svPlayer.GetNextWaypoint();
        }
    }

    protected abstract void MoveTo(Vector3 next, Vector3 nextNext);
}
