/*
 * Common state and water handling for anything moved by input. FixedUpdate calls Move each physics
 * step; subclasses run their own forces and then call the base Move, which tracks water entry and
 * exit and applies buoyancy. Input and mode are written by the controlling side, and lastInput and
 * lastMode keep a previous copy that ResetInputs clears with them. Death and spawn start server
 * coroutines on the SvMovable for respawning and hazard damage.
 */
using UnityEngine;

/// <summary>
/// Shared state of a player or transport that moves under input, seen by both server and
/// client. Physics runs only where IsPhysical is true.
/// </summary>
public abstract class ShMovable : ShPhysical
{
    public ClMovable clMovable;
    public SvMovable svMovable;

    [System.NonSerialized]
    public Vector3 input;
    [System.NonSerialized]
    public byte mode;
    [System.NonSerialized]
    public float slowInput = 0.5f;
    [System.NonSerialized]
    public float fastInput = 1.25f;
    [System.NonSerialized]
    public Vector3 lastInput;
    [System.NonSerialized]
    public byte lastMode;
    public float maxSpeed;
    [SerializeField]
    private float waterDrag = 2;
    public float viewAngleLimit = 89;

    [System.NonSerialized]
    public bool isUnderwater;

    public abstract float GetSpeedLimit(byte mode);

    protected virtual void Move()
    {
        // Drag changes only when the water state flips, and only where physics runs; leaving water
        // restores the original drag values.
        if (isUnderwater != IsUnderwater())
        {
            isUnderwater = !isUnderwater;

            if (IsPhysical())
            {
                if (isUnderwater)
                {
                    positionRB.drag = waterDrag;
                    positionRB.angularDrag = waterDrag;
                }
                else
                {
                    positionRB.drag = originalDrag;
                    positionRB.angularDrag = originalAngularDrag;
                }
            }
        }

        if (isUnderwater)
        {
            // Buoyancy grows with depth: 2 m under the surface with gravity -9.81 gives an upward
            // acceleration of 19.62.
            Vector3 position = GetPosition();
            positionRB.AddForce(Physics.gravity * (position.y - manager.WaterLevel(position.x, position.z)), ForceMode.Acceleration);
        }
    }

    public void StopInputs()
    {
        // Only the current input is cleared; mode and the last values stay.
        input = Vector3.zero;
    }

    public virtual void ResetInputs()
    {
        input = lastInput = Vector3.zero;
        mode = lastMode = MoveMode.Normal;
    }

    public override void RestoreStats()
    {
        base.RestoreStats();

        // On clients the health effects are refreshed with the restored value.
        if (manager.isClient)
        {
            clMovable.ClUpdateHealth(health, true);
        }
    }

    public override void CleanUp()
    {
        base.CleanUp();
        ResetInputs();
    }

    /// <summary>
    /// A dead movable needs a full Spawn to come back. A living one is only moved.
    /// </summary>
    public override void Reset(Vector3 position, Quaternion rotation, Transform placeT)
    {
        if (IsDead())
        {
            Spawn(position, rotation, placeT);
        }
        else
        {
            base.Reset(position, rotation, placeT);
        }
    }

    public virtual bool IsUnderwater()
    {
        // Indoors counts as never underwater.
        if (IsOutside())
        {
            Vector3 position = GetPosition();
            return position.y < manager.WaterLevel(position.x, position.z);
        }
        else
        {
            return false;
        }
    }

    public override void Spawn(Vector3 position, Quaternion rotation, Transform placeT)
    {
        base.Spawn(position, rotation, placeT);

        if (manager.isServer)
        {
            // The hazard check runs on the server from each spawn until death.
            StartCoroutine(svMovable.CheckHazardDamage());
        }
    }

    public override void ShDie()
    {
        // Inputs are cleared before health drops to zero; the server then waits to respawn.
        CleanUp();
        health = 0;

        if (manager.isServer)
        {
            StartCoroutine(svMovable.RespawnDelay());
        }
    }

    protected void FixedUpdate()
    {
        Move();
    }

    public override ShMovable ActiveMovable()
    {
        return this;
    }

    public bool HasInputMovement()
    {
        // Only forward input above 0.1 counts; reverse input returns false.
        return !IsDead() && (input.x > 0.1f);
    }

    /// <summary>
    /// The server always simulates. A client simulates only what its own main player
    /// controls.
    /// </summary>
    public bool IsPhysical()
    {
        if (manager.isServer)
        {
            return true;
        }
        else
        {
            ShPlayer player = ActiveController();
            return player && player.clPlayer.isMain;
        }
    }
}
