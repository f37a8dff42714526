/*
 * Airplane physics applied on top of the common transport step: thrust from the move mode, torque
 * from input scaled by forward speed, a torque that swings the nose toward the direction of
 * travel, and lift that depends on the angle between nose and velocity. All forces use
 * acceleration mode, so mass does not change them.
 */
using UnityEngine;

public class ShAirplane : ShAircraft
{
    private float liftStrength;
    [SerializeField]
    private float thrustStrength;
    [SerializeField]
    private float turnStrength;
    [SerializeField]
    private float criticalAngle;



    public override void Initialize()
    {
        base.Initialize();
        // Lift scale is seven times gravity's strength, 68.67 with gravity 9.81.
        liftStrength = -Physics.gravity.y * 7;
    }

    protected override void MovePhysical()
    {
        base.MovePhysical();

        float thrust;

        // Fast gives full thrust and Slow gives half thrust backward. Normal coasts.
        if (mode == MoveMode.Fast)
        {
            thrust = thrustStrength;
        }
        else if (mode == MoveMode.Slow)
        {
            thrust = -0.5f * thrustStrength;
        }
        else
        {
            thrust = 0;
        }

        positionRB.AddRelativeForce(thrust * Vector3.forward, ForceMode.Acceleration);

        float fwdVelocity = Mathf.Max(0, normalizedVelocity);
        // Turning authority grows with forward speed and is zero when stopped or moving backward.
        positionRB.AddRelativeTorque(input * turnStrength * fwdVelocity, ForceMode.Acceleration);



        Vector3 axis = Vector3.Cross(positionRB.velocity, GetPositionT().forward);
        positionRB.AddTorque(-axis * axis.magnitude * 0.03f, ForceMode.Acceleration);

        float angle = Vector3.SignedAngle(GetPositionT().forward, positionRB.velocity, GetPositionT().right);

        float lift;

        if (angle > 0)
        {
            lift = Mathf.Max(Mathf.Abs(criticalAngle - angle) / criticalAngle, 0);
        }
        else
        {
            lift = Mathf.Min(Mathf.Abs(-criticalAngle - angle) / criticalAngle, 0);
        }

        positionRB.AddRelativeForce(lift * liftStrength * fwdVelocity * Vector3.up, ForceMode.Acceleration);
    }
}
