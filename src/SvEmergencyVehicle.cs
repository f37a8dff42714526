/*
 * Server emergency vehicle. It adds the siren flag to the activation data and, while the siren is
 * on, checks four times a second for a vehicle ahead to pull over.
 */
using System.Collections;
using UnityEngine;

public class SvEmergencyVehicle : SvVehicle
{
    [SerializeField] protected ShEmergencyVehicle emergencyVehicle;

    public SvEmergencyVehicle() { }

    protected override void ActivateParameters()
    {
        // Sized to ten so this class can fill slot 9, and the base classes fill lower slots in the
        // same array.
        if (activateArgs == null)
            activateArgs = new object[10];
        activateArgs[9] = emergencyVehicle.siren;
        base.ActivateParameters();
    }

    public IEnumerator ClearPath()
    {
        WaitForSeconds delay = new WaitForSeconds(0.25f);
        while (emergencyVehicle.siren)
        {
            // Casts a 50-unit ray from the front offset. Only a server-controlled driver who is
            // not already pulling over is switched to that state.
            if (Physics.Raycast(emergencyVehicle.GetPositionT().TransformPoint(vehicle.frontOffset), emergencyVehicle.GetPositionT().forward, out RaycastHit raycastHit, 50f, MaskIndex.physicalMask))
            {
                ShTransport temp = raycastHit.collider.GetComponent<ShTransport>();
                if (temp)
                {
                    ShPlayer driver = temp.ActiveController();
                    if (driver)
                    {
                        if (driver.svPlayer.IsServerside())
                        {
                            if (driver.svPlayer.currentState.index != StateIndex.PullOver)
                                driver.svPlayer.SetState(StateIndex.PullOver);
                        }
                    }
                }
            }
            yield return delay;
        }
    }
}
