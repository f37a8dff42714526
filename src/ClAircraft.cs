/*
 * Spins each listed part about its axis by currentRPM × 20 degrees per running frame, then runs
 * the shared engine effects.
 */
using UnityEngine;

public abstract class ClAircraft : ClTransport
{
    [SerializeField]
    private Rotatable[] rotateables;

    public override void MoveOn()
    {
        foreach (Rotatable rotatable in rotateables)
        {
            rotatable.transform.localRotation = rotatable.transform.localRotation * Quaternion.AngleAxis(currentRPM * 20, rotatable.axis);
        }

        base.MoveOn();
    }
}
