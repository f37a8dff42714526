/*
 * Shared wheeled vehicle that turns driver input into motor and brake torque on every wheel
 * collider. Initialize computes the strengths once, scaled by mass per wheel. MovePhysical then
 * brakes when input opposes the current motion, and otherwise drives with torque that fades toward
 * the speed limit.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ShVehicle : ShTransport
{
    public ClVehicle clVehicle;
    [SerializeField] private float engineFactor = 1f;
    [SerializeField] private float brakeFactor = 1f;

    float engineStrength;
    float brakeStrength;

    public ShVehicle() { }

    public override void Initialize()
    {
        // With no wheels both strengths stay zero, and the division by wheel count is skipped.
        if (wheels.Length > 0)
        {
            float relativeMass = positionRB.mass / wheels.Length;

            engineStrength = engineFactor * relativeMass;
            brakeStrength = brakeFactor * relativeMass;
        }
        base.Initialize();
    }

    void SetMotorBrake(float motor, float brake)
    {
        foreach (WheelCollider w in wheels)
        {
            w.motorTorque = motor;
            w.brakeTorque = brake;
        }
    }

    public override void ResetInputs()
    {
        base.ResetInputs();
        SetMotorBrake(0, 0);
    }

    protected override void MovePhysical()
    {
        base.MovePhysical();
        if (absoluteInput > 0.05f)
        {
            float absoluteVelocity = Mathf.Abs(forwardVelocity);

            // Input against the direction of travel, above 0.1 speed, brakes instead of driving.
            // Pressing reverse while rolling forward is one such case.
            if (absoluteVelocity > 0.1f && Mathf.Sign(forwardVelocity) != Mathf.Sign(input.x))
            {
                SetMotorBrake(0, brakeStrength * absoluteInput);
            }
            else
            {
                // Torque shrinks linearly with forward speed and reaches zero at the limit.
                SetMotorBrake(input.x * engineStrength * (1 - (forwardVelocity / limit)), 0);
            }

        }
        else
        {
            float absoluteVelocity = Mathf.Abs(forwardVelocity);
            // With no input the vehicle coasts under a brake that grows with the square of speed.
            // At half the limit this is 0.5 * 0.25 = 0.125 of brake strength.
            SetMotorBrake(0, 0.5f * brakeStrength * Mathf.Pow((absoluteVelocity / limit), 2));
        }
    }

    public override void DestroyExtras()
    {
        base.DestroyExtras();
        foreach (Transform t in clVehicle.wheelsModels)
            Object.Destroy(t.gameObject);
        clVehicle.wheelsModels = null;
    }
}
