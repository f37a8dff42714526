using System.Linq;
using UnityEngine;

// State class
public class State
{
    /// <summary>
    /// Position of this state in the player's state list. TimedState returns to a state through it.
    /// </summary>
    public int index;
    protected ShPlayer player;

    /// <summary>
    /// Must run before any other method, since every state reads player.
    /// </summary>
    public void Initialize(ShPlayer player, int index)
    {
        this.player = player;
        this.index = index;
    }

    // Returns if it should enter the state
    public virtual bool EnterTest()
    {
        // The base test always passes. Subclasses chain to it with &&.
        return true;
    }

    // Executes when the state is entered
    public virtual void EnterState()
    {
    }

    // Each frame, returning false means to stop updating remaining states
    public virtual bool UpdateState()
    {
        // The base keeps a passenger facing the vehicle's forward and always returns true.
        // Overrides call it first and stop as soon as it returns false.
        if (player.IsPassenger())
        {
            player.svPlayer.LookAt(player.curTransport.GetPositionT().forward);
        }

        return true;
    }

    // Executes when the state is exited
    public virtual void ExitState()
    {
    }
}

// Gives controls to the player
public abstract class MovingState : State
{
    /// <summary>
    /// Set after a stuck check triggers a jump, so a second failed check in a row leads to the
    /// unstuck state.
    /// </summary>
    private bool jumped;
    private Vector3 lastCheckPosition;
    private float nextCheckTime;

    // Setup check
    private void UpdateChecks()
    {
        var movable = player.ActiveMovable();
        lastCheckPosition = movable.GetPosition();
        // Progress is measured over 3 s windows, starting from this position.
        nextCheckTime = Time.time + 3.0f;
    }

    // Enter the entity and setup check timers
    public override void EnterState()
    {
        // Leaves any transport the player can't control, so input goes either to a movable it
        // drives or to the player on foot.
        if (!player.ActiveControlled())
        {
            player.svPlayer.SvExitTransport();
        }

        jumped = false;
        UpdateChecks();
    }

    // Check for stuckness
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            var movable = player.ActiveControlled();

            if (!movable)
            { 
                // Was probably a passenger before and got kicked out, should do something else.
                player.svPlayer.SvExitTransport();
            }
            else if (Time.time > nextCheckTime)
            {
                // Check if the player is stuck
                if (movable.HasInputMovement() && movable.Distance(lastCheckPosition) < 1.0f)
                {
                    // Jump or go back to previous state
                    if (!jumped && !player.curTransport)
                    {
                        // Stuck means input was applied but the movable moved less than 1 unit in
                        // 3 s. A jump is tried only on foot and only once. In a vehicle, or after
                        // a jump that didn't help, the unstuck state takes over.
                        player.svPlayer.SvJump();
                        jumped = true;
                    }
                    else
                    {
                        player.svPlayer.SetState(StateIndex.Unstuck);
                        return false;
                    }
                }
                else
                {
                    // Progress clears the jump flag, so the next stall gets a jump again.
                    jumped = false;
                }

                UpdateChecks();
            }

            return true;
        }

        return false;
    }

    // Stop controls
    public override void ExitState()
    {
        // Clears inputs left by this state, so the movable doesn't keep moving under the next one.
        ShMovable movable = player.ActiveControlled();
        if (movable) movable.StopInputs();
    }
}

// Close distance to target state
public abstract class CloseDistanceState : MovingState
{
    // Test if target is valid
    public override bool EnterTest()
    {
        return base.EnterTest() && player.svPlayer.IsTargetValid();
    }

    // Go into fast movement mode
    public override void EnterState()
    {
        base.EnterState();
        // Undone in ExitState.
        player.svPlayer.SetAIMoveMode(MoveMode.Fast);
    }

    // Close distance to target
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            // Check if target becomes invalid
            if (!player.svPlayer.IsTargetValid())
            {
                player.svPlayer.ResetAI();
                return false;
            }

            // Move towards the enemy until reaching the range to attack
            ShHitscan hitscan = player.curEquipable as ShHitscan;

            if (hitscan)
            {
                // If the weapon is a hitscan weapon, move to a range less than its range
                float range = Mathf.Min(hitscan.range, player.svPlayer.pathfindRange) - 2;

                // Aims for 2 units inside the shorter of weapon range and pathfind range. Input is
                // 0.2 per unit of gap, capped at ±1. With range 30 the goal is 28: at 33 the input
                // is 1, at 28 it is 0, at 25 it is -0.6 and the player backs off.
                player.input.x = Mathf.Clamp((player.Distance(player.svPlayer.targetEntity) - range) * 0.20f, -1.0f, 1.0f);
                // Perlin noise seeded by ID gives each player its own slow drift of about -0.5 to
                // 0.5 on this axis.
                player.input.z = Mathf.PerlinNoise(Time.time * 0.25f, player.ID) - 0.5f;
            }
            else
            {
                // Current weapon is a melee or throwable one so break out and let the
                // weapon scan for nearby targets now.
                player.svPlayer.ResetAI();
                return false;
            }

            return true;
        }

        return false;
    }

    // Go out of fast movement mode
    public override void ExitState()
    {
        base.ExitState();
        player.svPlayer.SetAIMoveMode(MoveMode.Normal);
    }
}

// Go into waypoint mode
public class WaypointState : MovingState
{
    // Go to waypoints
    public override void EnterState()
    {
        base.EnterState();

        // A player already on waypoints keeps its route. Otherwise a nav path to the waypoints is
        // requested first.
        if (!player.svPlayer.onWaypoints)
        {
            player.svPlayer.GetPathToWaypoints();
        }
    }

    // Move waypoints, or to path waypoint
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            if (player.svPlayer.onWaypoints)
            {
                player.ActiveControlled().svMovable.MoveWaypointPath();
            }
            else if (!player.ActiveControlled().svMovable.MoveNavPath())
            { 
                // Once the nav path runs out, the player switches to following waypoints.
                player.svPlayer.onWaypoints = true;
            }

            return true;
        }

        return false;
    }

    // Reset waypoint checker
    public override void ExitState()
    {
        base.ExitState();

        // While preFrame is set, onWaypoints is left as it is.
        if (!player.svPlayer.preFrame)
        {
            player.svPlayer.onWaypoints = false;
        }
    }

}

// Abstract class for following the path of the navmesh
public abstract class NavmeshState : MovingState
{
    // Stop the state, on reaching target
    protected abstract void ReachedTarget();

    // Follow the navmesh path
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            // MoveNavPath returning false is taken to mean the path is finished.
            if (!player.ActiveControlled().svMovable.MoveNavPath())
            {
                ReachedTarget();
                return false;
            }

            return true;
        }

        return false;
    }
}

// State for a state that has a time limit
public abstract class TimedState : State
{
    protected State previousState;
    /// <summary>
    /// Subclasses set runTime before calling base.EnterState, which reads it.
    /// </summary>
    protected float runTime = 1;
    private float exitTime;

    // Get previous state to enter
    public override bool EnterTest()
    {
        // Captured here, before the switch, while currentState still holds the state being left.
        previousState = player.svPlayer.currentState;
        return true;
    }

    // Setup timer
    public override void EnterState()
    {
        exitTime = Time.time + runTime;
    }

    // Return to previous state when time is up
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            if (Time.time > exitTime)
            {
                // If the previous state can't be entered again, the AI is reset instead of staying
                // in this one.
                if (!player.svPlayer.SetState(previousState.index))
                {
                    player.svPlayer.ResetAI();
                }

                return false;
            }

            return true;
        }

        return false;
    }
}

// Move in different directions when being stuck state
public class UnstuckState : TimedState
{
    // Move away a bit whilst randomly turning in the process
    public override void EnterState()
    {
        // Set before base.EnterState, which turns runTime into exitTime.
        runTime = 1.0f;
        ShMovable movable = player.ActiveControlled();

        if (movable)
        {
            // Full input of -1 on x with a random turn between -1 and 1, for the 1 s run.
            movable.input.x = -1;
            movable.input.z = Random.Range(-1.0f, 1.0f);
        }

        base.EnterState();
    }

    // Go back to waypoints if that's where we were
    public override void ExitState()
    {
        // WaypointState.ExitState clears onWaypoints unless preFrame is set. It is set back here
        // when returning to waypoint driving.
        if (previousState == player.svPlayer.states[StateIndex.Drive])
        {
            player.svPlayer.onWaypoints = true;
        }

        ShMovable movable = player.ActiveControlled();
        if (movable) movable.StopInputs();
    }
}

// Pull over state
public class PullOverState : TimedState
{
    // Move out of the way a bit
    public override void EnterState()
    {
        // As in UnstuckState, runTime must be set before base.EnterState.
        runTime = 3.0f;
        ShMovable movable = player.ActiveControlled();
        movable.input.x = 0;
        movable.input.z = -0.5f;
        base.EnterState();
    }

    // Stop moving
    public override void ExitState()
    {
        ShMovable movable = player.ActiveControlled();
        if (movable) movable.StopInputs();
    }
}

// Freeze (and surrender) state
public class FreezeState : State
{
    private float stopFreezeTime;

    // Surrender and get out of vehicle
    public override void EnterState()
    {
        // Once the 8 s timeout passes, the freeze still holds until no one is viewing this player.
        stopFreezeTime = Time.time + 8.0f;
        player.svPlayer.SvExitTransport();
        // RobState checks its victim for this surrender index.
        player.svPlayer.SvSetEquipable(player.manager.surrender.index);
    }

    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            // Schedule stop after timeout
            if (Time.time > stopFreezeTime && player.viewers.Count == 0)
            {
                player.svPlayer.ResetAI();
                return false;
            }

            return true;
        }

        return false;
    }
}

// Arrest / handcuffed state
public class ArrestedState : State
{
    private float stopArrestTime;

    // Setup a random timeout
    public override void EnterState()
    {
        // Released after a random 60 to 180 s, or earlier once the handcuffs are gone.
        stopArrestTime = Time.time + Random.Range(60.0f, 180.0f);
    }

    // Stop if no longer handcuffed
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            if (Time.time >= stopArrestTime || !player.IsHandcuffed())
            {
                player.svPlayer.ResetAI();
                return false;
            }

            return true;
        }

        return false;
    }
}

// Flee from player state
public class FleeState : WaypointState
{
    private float stopFleeTime;

    // Flee away from the target
    public override void EnterState()
    {
        base.EnterState();
        // Fleeing lasts 10 s on waypoints in fast move mode. ExitState sets the mode back to
        // normal.
        stopFleeTime = Time.time + 10.0f;
        player.svPlayer.SetAIMoveMode(MoveMode.Fast);
    }

    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            // Schedule stop after timeout
            if (Time.time > stopFleeTime)
            {
                player.svPlayer.ResetAI();
                return false;
            }

            return true;
        }

        return false;
    }

    // Go to normal
    public override void ExitState()
    {
        base.ExitState();
        player.svPlayer.SetAIMoveMode(MoveMode.Normal);
    }
}

// Go into to origin mode
public class StopState : MovingState
{
    /// <summary>
    /// True when the player is at its origin and only needs to face originalRotation.
    /// </summary>
    private bool onOrigin;

    // Go to origin
    public override void EnterState()
    {
        base.EnterState();

        if (player.svPlayer.IsOffOrigin())
        {
            // When the parent has changed, ResetOriginal is used instead of a path. A path to
            // originalPosition is requested only under the original parent.
            if (player.GetParent() != player.svPlayer.originalParent)
            {
                player.svPlayer.ResetOriginal();
                onOrigin = true;
            }
            else
            {
                player.svPlayer.GetPath(player.svPlayer.originalPosition);
                onOrigin = false;
            }
        }
        else
        { 
            onOrigin = true;
        }
    }

    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            if (onOrigin)
            {
                // Check if moved off the origin
                if (player.svPlayer.IsOffOrigin())
                {
                    // Re-entering this same state runs EnterState again, which picks a new path or
                    // a reset back to the origin.
                    player.svPlayer.SetState(index);
                    return false;
                }

                player.svPlayer.LookAt(player.svPlayer.originalRotation);
            }
            else if (!player.ActiveControlled().svMovable.MoveNavPath())
            {
                // The end of the path counts as arrival. Inputs stop and the player starts holding
                // its origin facing.
                player.ActiveControlled().StopInputs();
                onOrigin = true; 
            }

            return true;
        }

        return false;
    }
}

// Drive with waypoints state
public class DriveState : WaypointState
{
    // If vehicle gets destroyed, then get out
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            // A dead vehicle is left and false is returned.
            if (player.curTransport.IsDead())
            {
                player.svPlayer.SvExitTransport();
                return false;
            }
            else return true;
        }
        else return false;
    }
}

// Attack a player state
public class AttackState : CloseDistanceState
{
    /// <summary>
    /// Per-axis aim error as a fraction of the target distance.
    /// </summary>
    private float aimOffset = 0.25f;

    // Find the best equipable item
    public override void EnterState()
    {
        base.EnterState();
        player.svPlayer.SvSetEquipable(player.svPlayer.GetBestWeapon());

        // Out of range leads to closing distance. In range, the player leaves any transport and,
        // with a gun and a working stance, crouches half the time.
        if (!player.svPlayer.TargetInRange())
        {
            player.svPlayer.SetState(StateIndex.ChaseAttack);
        }
        else
        {
            player.svPlayer.SvExitTransport();

            if (player.stance.functional && player.curEquipable is ShGun && Random.value < 0.5f)
            {
                player.svPlayer.SvSetStance(StanceIndex.Crouch);
            }
        }
    }

    // Fire at target with some aim offset
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            // Check if target becomes invalid
            if (!player.svPlayer.TargetInRange())
            {
                player.svPlayer.SetState(StateIndex.ChaseAttack);
                return false;
            }

            // Attack target
            ShUsable usable = player.curEquipable as ShUsable;

            // Without ammo for the current item, the best weapon is chosen again and firing waits
            // for a later frame.
            if (!player.HaveAmmo(usable))
            {
                 player.svPlayer.SvSetEquipable(player.svPlayer.GetBestWeapon());
            }
            else
            {
                // Aim at target
                Vector3 toTarget = player.svPlayer.targetEntity.GetOrigin() - player.GetOrigin();
                float distance = toTarget.magnitude;
                Vector3 offsetVec = new Vector3(Random.Range(-aimOffset, aimOffset),
                    Random.Range(-aimOffset, aimOffset),
                    Random.Range(-aimOffset, aimOffset));

                // The error grows with distance: at 20 units each axis is off by up to 5.
                offsetVec *= distance;
                player.svPlayer.LookAt(toTarget + offsetVec);
                ShGun gun = usable as ShGun;

                // An empty clip reloads when it can, and no shot is taken in that frame.
                if (gun && gun.currentClip == 0)
                {
                    if (gun.CanReload())
                    {
                        player.svPlayer.SvReload();
                    }
                }
                else if (usable.CanUse() && Vector3.Angle(player.GetRotationT().forward, toTarget) < (500.0f / distance))
                {
                    // Fire if aimed in the right direction and recoil has reduced to a certain level
                    if (!gun || gun.recoilFactor < 1.0f + (0.5f / distance))
                    {
                        // The allowed angle is 500/distance degrees: 25 at 20 units, 5 at 100.
                        // Recoil must be under 1 + 0.5/distance, which is 1.05 at 10 units.
                        // Non-guns skip the recoil check.
                        player.svPlayer.SvFire();
                    }
                }
            }

            return true;
        }

        return false;
    }

    public override void ExitState()
    {
        base.ExitState();
        // Undoes the crouch that EnterState may have set.
        if (player.GetStance() == StanceIndex.Crouch) player.svPlayer.SvSetStance(StanceIndex.Stand);
    }
}

// Abstract class for pathfinding towards an entity state
public abstract class ChaseState : NavmeshState
{
    private Vector3 initialPosition;

    // Test if target is valid
    public override bool EnterTest()
    {
        return base.EnterTest() && player.svPlayer.IsTargetValid();
    }

    // Goto the target
    public override void EnterState()
    {
        initialPosition = player.svPlayer.targetEntity.GetPosition();
        // The path goes to where the target stood on entry. It is refreshed only when the target
        // has moved more than pathfindRange from there and is in sight.
        player.svPlayer.GetPath(initialPosition);
        player.svPlayer.SetAIMoveMode(MoveMode.Fast);

        if (player.curTransport)
        {
            // Siren goes on in any transport. ExitState turns it off if the player is driving.
            player.svPlayer.SvSetSiren(true);
        }

        base.EnterState();
    }

    // Recalculate path if target initial position is moved a distance away
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            // Check if target becomes invalid
            if (!player.svPlayer.IsTargetValid())
            {
                player.svPlayer.ResetAI();
                return false;
            }


            ShEntity targetEntity = player.svPlayer.targetEntity;

            if (targetEntity.Distance(initialPosition) > player.svPlayer.pathfindRange && player.CanSeeEntity(targetEntity))
            {
                initialPosition = targetEntity.GetPosition();
                player.svPlayer.GetPath(initialPosition);
            }

            return true;
        }

        return false;
    }

    // Stop sirens after chasing
    public override void ExitState()
    {
        base.ExitState();
        player.svPlayer.SetAIMoveMode(MoveMode.Normal);

        if (player.IsDriving())
        {
            player.svPlayer.SvSetSiren(false);
        }
    }

    // Reached target, now we're gonna look for attacking
    protected override void ReachedTarget()
    {
        // Reaching the end of the path leads to waiting, which attacks once the target is in
        // sight.
        player.svPlayer.SetState(StateIndex.Wait);
    }
}

// Chase a player state
public class ChaseAttack : ChaseState
{
    // If target reaches range, go into attack mode
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            if (player.svPlayer.TargetInRange())
            {
                player.svPlayer.SetState(StateIndex.Attack);
                return false;
            }

            return true;
        }

        return false;
    }
}


// Rob an entity state
public class RobState : CloseDistanceState
{
    private float stopTime;

    // Find the best equipable item
    public override void EnterState()
    {
        base.EnterState();
        // After 6 s without surrender, the robber attacks.
        stopTime = Time.time + 6.0f;

        if (!player.svPlayer.TargetInRange())
        {
            player.svPlayer.SetState(StateIndex.ChaseRob);
        }
        else
        {
            player.svPlayer.SvExitTransport();
            // The hands-up demand is aimed at the target's ID.
            player.svPlayer.SvHandsUp(player.svPlayer.targetEntity.ID);
        }
    }

    // Rob if in range, surrender yourself if rob is successful
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            // Check if target becomes invalid
            if (!player.svPlayer.TargetInRange())
            {
                player.svPlayer.SetState(StateIndex.ChaseRob);
                return false;
            }

            Vector3 vec = player.svPlayer.targetEntity.GetOrigin() - player.GetOrigin();
            player.svPlayer.LookAt(vec);
            ShPlayer victim = player.svPlayer.targetEntity as ShPlayer;

            // A surrendered victim that isn't switching items is robbed. Each item has a 1 in 2
            // chance of being taken.
            if (victim && victim.curEquipable.index == player.manager.surrender.index && !victim.switching)
            {
                // Items are copied to an array first because the transfers change myItems during
                // the loop.
                foreach (ShInventoryItem invItem in victim.myItems.Values.ToArray())
                {
                    if (Random.value < 0.5f)
                    {
                        // Int Random.Range excludes the max: a stack of 5 loses 1 to 4, and a
                        // stack of 1 loses 1 since min equals max.
                        int amount = Random.Range(1, invItem.count);
                        victim.TransferItem(DeltaInv.RemoveFromMe, invItem.item.index, amount, true);
                        player.TransferItem(DeltaInv.AddToMe, invItem.item.index, amount, true);
                        player.svPlayer.SvAddCrime(CrimeIndex.Robbery);
                    }
                }

                // Only one pass, then the AI resets whether or not anything was taken.
                player.svPlayer.ResetAI();
                return false;
            }
            else if (Time.time > stopTime)
            {
                player.svPlayer.SetState(StateIndex.Attack);
                return false;
            }

            return true;
        }

        return false;
    }
}

// Chase a player to rob state
public class ChaseRob : ChaseState
{
    // If target reaches range, go into rob mode
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            if (player.svPlayer.TargetInRange())
            {
                player.svPlayer.SetState(StateIndex.Rob);
                return false;
            }

            return true;
        }

        return false;
    }
}

// Revive a player who died state
public class ReviveState : CloseDistanceState
{

    // Go to target is not dead and set defibrillator
    public override void EnterState()
    {
        base.EnterState();
        // The defibrillator is equipped before range is reached.
        player.svPlayer.SvSetEquipable(player.manager.defibrillator.index);

        if (!player.svPlayer.TargetInRange())
        {
            player.svPlayer.SetState(StateIndex.ChaseRevive);
        }
        else
        {
            player.svPlayer.SvExitTransport();
        }
    }

    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            // Fires each frame while holding a defibrillator and the target is dead and in range.
            // Otherwise the AI resets.
            if (player.HasItem(player.manager.defibrillator.index))
            {
                ShPlayer targetPlayer = player.svPlayer.targetEntity as ShPlayer;

                if (targetPlayer && targetPlayer.GetStance() == StanceIndex.KnockedOut)
                {
                    // Check if target becomes invalid
                    if (!player.svPlayer.TargetInRange())
                    {
                        player.svPlayer.SetState(StateIndex.ChaseRevive);
                        return false;
                    }

                    Vector3 vec = targetPlayer.GetOrigin() - player.GetOrigin();
                    player.svPlayer.LookAt(vec);
                    player.svPlayer.SvFire();
                    return true;
                }
            }

            player.svPlayer.ResetAI();
        }

        return false;
    }
}

// Chase a player who died state
public class ChaseRevive : ChaseState
{
    // If target reaches range, go into revive mode
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            if (player.svPlayer.TargetInRange())
            {
                player.svPlayer.SetState(StateIndex.Revive);
                return false;
            }

            return true;
        }

        return false;
    }
}

// Extinguish a burning entity state
public class ExtinguishState : CloseDistanceState
{
    // Go to target if not already there and set extinguisher
    public override void EnterState()
    {
        base.EnterState();
        player.svPlayer.SvSetEquipable(player.manager.extinguisher.index);

        if (!player.svPlayer.TargetInRange())
        {
            player.svPlayer.SetState(StateIndex.ChaseExtinguish);
        }
        else
        {
            player.svPlayer.SvExitTransport();
        }
    }

    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            // Sprays each frame while holding an extinguisher and in range. Without one the AI
            // resets.
            if (player.HasItem(player.manager.extinguisher.index))
            {
                // Check if target becomes invalid
                if (!player.svPlayer.TargetInRange())
                {
                    player.svPlayer.SetState(StateIndex.ChaseExtinguish);
                    return false;
                }

                Vector3 vec = player.svPlayer.targetEntity.GetOrigin() - player.GetOrigin();
                player.svPlayer.LookAt(vec);
                player.svPlayer.SvFire();
                return true;
            }

            player.svPlayer.ResetAI();
        }

        return false;
    }
}

// Chase a player who's burning state
public class ChaseExtinguish : ChaseState
{
    // If target reaches range, go into extinguish mode
    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            if (player.svPlayer.TargetInRange())
            {
                player.svPlayer.SetState(StateIndex.Extinguish);
                return false;
            }

            return true;
        }

        return false;
    }
}

// Wait for 5 seconds state
public class WaitState : State
{
    private float waitTime;

    // Setup the timeout
    public override void EnterState()
    {
        waitTime = Time.time + 5.0f;
    }

    public override bool UpdateState()
    {
        if (base.UpdateState())
        {
            // Check if target becomes invalid
            if (!player.svPlayer.IsTargetValid())
            {
                player.svPlayer.ResetAI();
                return false;
            }

            // Sight of the target within 5 s leads to attack. Otherwise the AI resets after the
            // timeout.
            if (player.CanSeeEntity(player.svPlayer.targetEntity))
            {
                player.svPlayer.SetState(StateIndex.Attack);
                return false;
            }

            // Schedule stop after timeout
            else if (Time.time > waitTime)
            {
                player.svPlayer.ResetAI();
                return false;
            }

            return true;
        }

        return false;
    }
}
