/*
 * Boat physics: a steerable motor transform pushes the hull at its own position, and a righting
 * torque keeps the boat upright, both only while it is in water.
 */
using UnityEngine;

public class ShBoat : ShTransport
{
    [SerializeField]
    private Transform motorT;
    [SerializeField]
    private float engineFactor;
    [SerializeField]
    private float stabilityFactor;



    protected override void SetSteeringAngle(float angle)
    {
        motorT.localRotation = Quaternion.AngleAxis(-angle, GetPositionT().up);
    }

    protected override void Move()
    {
        if (isUnderwater)
        {
            // The axis turns the hull's up toward world up, and the torque grows with the square
            // of the tilt's sine.
            Vector3 axis = Vector3.Cross(GetPositionT().up, Vector3.up);
            positionRB.AddTorque(axis * axis.magnitude * stabilityFactor, ForceMode.Acceleration);
        }

        base.Move();
    }

    protected override void MovePhysical()
    {
        base.MovePhysical();

        // absoluteInput is set by the base call above, so that call must come first.
        if (isUnderwater && absoluteInput > 0.05f)
        {
            positionRB.AddForceAtPosition(motorT.forward * engineFactor * input.x, motorT.position, ForceMode.Acceleration);
        }
    }
}
