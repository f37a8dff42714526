/*
 * Client-side vehicle that, on each move, copies wheel collider poses onto the wheel models and
 * sets the skid sound from tyre slip.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ClVehicle : ClTransport
{
    [SerializeField] protected ShVehicle vehicle;
    [SerializeField] public AudioSource skidSound;
    private float slipScalar = 0.0003f;
    private float slipThreshold;
    public Transform[] wheelsModels;

    public ClVehicle() { }

    public override void Initialize()
    {
        // The threshold grows with mass per wheel. For example, 1200 kg on four wheels gives 10 *
        // 1200 / 4 = 3000.
        slipThreshold = 10 * vehicle.positionRB.mass / vehicle.wheels.Length;
        base.Initialize();
    }

    public override void MoveOn()
    {
        // The sound starts only when the vehicle was not already running; after that it is muted
        // or unmuted below.
        if (!running)
        {
            skidSound.Play();
        }

        //Wheels
        Vector3 position;
        Quaternion quaternion;
        float sumSlip = 0;
        for (int i = 0; i < vehicle.wheels.Length; i++)
        {
            var w = vehicle.wheels[i];
            w.GetWorldPose(out position, out quaternion);
            if (w.GetGroundHit(out WheelHit hit))
                sumSlip += (Mathf.Abs(hit.forwardSlip) + Mathf.Abs(hit.sidewaysSlip)) * hit.force;
            wheelsModels[i].position = position;
            wheelsModels[i].rotation = quaternion;
        }

        // Averages slip times load over the wheels. Volume rises linearly above the threshold: an
        // average of 4000 against 3000 gives 0.0003 * 1000 = 0.3.
        sumSlip /= vehicle.wheels.Length;
        if (sumSlip > slipThreshold)
        {
            skidSound.mute = false;
            skidSound.volume = slipScalar * (sumSlip - slipThreshold);
        }
        else skidSound.mute = true;

        base.MoveOn();
    }

    public override void MoveOff()
    {
        if (running)
        {
            skidSound.Stop();
        }
        base.MoveOff();

    }
}
