/*
 * Server turret that keeps the vehicle behaviour it inherits unchanged.
 */
using UnityEngine;

public class SvTurret : SvVehicle
{
    public SvTurret() { }
}
