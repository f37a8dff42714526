/*
 * Shared emergency vehicle state. The siren flag is not serialized and is cleared after each
 * spawn, so a reused vehicle starts with its siren off.
 */
using UnityEngine;

public class ShEmergencyVehicle : ShVehicle
{
    public ClEmergencyVehicle clEmergencyVehicle;
    public SvEmergencyVehicle svEmergencyVehicle;
    [System.NonSerialized] public bool siren;

    public ShEmergencyVehicle() { }

    public override void Spawn(Vector3 position, Quaternion rotation, Transform placeT)
    {
        base.Spawn(position, rotation, placeT);
        siren = false;
    }
}
