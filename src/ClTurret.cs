/*
 * Client-side turret that keeps the vehicle behaviour it inherits unchanged.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ClTurret : ClVehicle
{
    public ClTurret() { }
}
