/*
 * Client-side emergency vehicle that drives the siren sound and the rotating police lights from
 * the shared siren flag. The flag comes from activation data or SetSiren. A coroutine started on
 * enable polls the flag each physics step and switches sound and lights when they disagree with
 * it. The siren actions appear only to the player controlling the vehicle, and they ask the server
 * to change the flag instead of setting it locally.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Networking;

public class ClEmergencyVehicle : ClVehicle
{
    [SerializeField] protected ShEmergencyVehicle emergencyVehicle;
    [SerializeField] Transform lightParent;
    [SerializeField] Light[] policeLights;
    [SerializeField] AudioSource sirenSound;

    public ClEmergencyVehicle() { }

    public override void RefreshActions()
    {
        base.RefreshActions();
        actions.Add(new Action("Siren On", SirenOnTest, SirenOnAction));
        actions.Add(new Action("Siren Off", SirenOffTest, SirenOffAction));
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        StartCoroutine(SirenRunning());
    }

    public override void ClActivateEntity(NetworkReader reader)
    {
        base.ClActivateEntity(reader);
        // Read right after the base activation data, matching the server placing the siren flag in
        // the last activation slot.
        emergencyVehicle.siren = reader.ReadBoolean();
    }

    public void SetSiren(bool setting)
    {
        emergencyVehicle.siren = setting;
    }

    IEnumerator SirenRunning()
    {
        while (true)
        {
            if (emergencyVehicle.siren && !vehicle.IsDead())
            {
                // Lights are switched together with the sound, so the sound's playing state also
                // tells whether the lights are on.
                if (!sirenSound.isPlaying)
                {
                    sirenSound.Play();

                    foreach (Light light in policeLights)
                    {
                        light.enabled = true;
                    }
                }

                // Spins the light parent about the y axis. For example, at Time.time 1.5 the angle
                // is 1.5 * 400 = 600 degrees, which Unity wraps to 240.
                lightParent.transform.localEulerAngles = new Vector3(0, (Time.time % 360) * 400, 0);
            }
            else
            {
                if (sirenSound.isPlaying)
                {
                    sirenSound.Stop();

                    foreach (Light light in policeLights)
                    {
                        light.enabled = false;
                    }
                }
            }
            // The loop never ends on its own and re-checks the flag once per physics step.
            yield return new WaitForFixedUpdate();
        }
    }

    protected bool SirenOnTest()
    {
        return emergencyVehicle.ActiveController() == clManager.myPlayer && !emergencyVehicle.siren;
    }

    protected void SirenOnAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.SetSiren, new object[] { true });
    }

    protected bool SirenOffTest()
    {
        return emergencyVehicle.ActiveController() == clManager.myPlayer && emergencyVehicle.siren;
    }

    protected void SirenOffAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.SetSiren, new object[] { false });
    }
}
