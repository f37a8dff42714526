/*
 * Helicopter physics: collective lift along the craft's up axis scaled by move mode, input used
 * directly as torque, and a small torque that turns the nose toward sideways drift. A rotor
 * collision with a driver aboard pushes the craft along the contact normal and, on the server,
 * deals 400 collision damage to whatever was hit, or to the helicopter itself when the other
 * collider has no ShDestroyable.
 */
using UnityEngine;

public class ShHelo : ShAircraft
{
    [SerializeField]
    private BoxCollider rotorCollider;
    private float collectiveStrength;
    [SerializeField]
    private float cyclicStrength;



    public override void Initialize()
    {
        base.Initialize();
        // Collective sits just under hover. With gravity 9.81 it is 8.81, so Normal sinks slowly,
        // Fast (x1.25) climbs and Slow (x0.5) drops faster.
        collectiveStrength = -Physics.gravity.y - 1;
    }

    protected override void MovePhysical()
    {
        base.MovePhysical();

        float thrust = collectiveStrength;

        if (mode == MoveMode.Slow)
        {
            thrust *= slowInput;
        }
        else if (mode == MoveMode.Fast)
        {
            thrust *= fastInput;
        }

        positionRB.AddRelativeForce(thrust * Vector3.up, ForceMode.Acceleration);

        positionRB.AddRelativeTorque(input * cyclicStrength, ForceMode.Acceleration);

        Vector3 antiDrift = Vector3.ProjectOnPlane(positionRB.velocity, GetPositionT().up);
        // Velocity is flattened onto the craft's horizontal plane; its cross with forward gives a
        // torque yawing the nose toward that drift, scaled by its squared size.
        Vector3 axis = Vector3.Cross(GetPositionT().forward, antiDrift);
        positionRB.AddTorque(axis * axis.magnitude * 0.005f, ForceMode.Acceleration);
    }

    protected void OnCollisionEnter(Collision collision)
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        // Only the first contact is checked, and only hits on the rotor collider count.
        if (!ActiveController() || collision.contacts[0].thisCollider != rotorCollider)
        {
            return;
        }

        positionRB.AddForceAtPosition(collision.contacts[0].normal * 0.25f, collision.contacts[0].point, ForceMode.VelocityChange);

        if (manager.isServer)
        {
            ShDestroyable destroyable;

            if (destroyable = collision.collider.GetComponent<ShDestroyable>())
            {
                destroyable.svDestroyable.Damage(DamageIndex.Collision, 400, ActiveController(), null);
            }
            else
            {
                svDestroyable.Damage(DamageIndex.Collision, 400, null, null);
            }
        }
    }
}
