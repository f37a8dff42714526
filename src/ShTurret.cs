/*
 * Shared turret that, after the base movement, turns the turret to the controlling player's body
 * rotation and sets the barrel to the player's local look rotation. With no controller it keeps
 * its pose.
 */
using UnityEngine;

public class ShTurret : ShVehicle
{
    public Transform turretT;
    public Transform barrelT;

    public ShTurret() { }

    protected override void Move()
    {
        base.Move();

        ShPlayer p = ActiveController();
        if (p)
        {
            turretT.rotation = p.GetPositionT().rotation;
            barrelT.localRotation = p.GetRotationT().localRotation;
        }
    }
}
