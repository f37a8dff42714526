/*
 * Moves a networked physical entity toward the states the server sends. Each UpdateLatestState
 * moves the previous state into lastState and measures the gap between updates as lagFactor. It
 * then sets rigidbody velocities that carry the body toward the newest position and rotation. Drag
 * is turned off at start so those velocities are not damped. A coroutine snaps the body to the
 * latest state when updates stop, and collisions play a clip whose volume scales with impact
 * speed.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;

public class ClPhysical : ClDestroyable {
    [SerializeField]
    protected ShPhysical physical = default;//References
    public AudioClip[] collisionClips = default;
    public AudioSource collisionSource = default;
    //Correction
    [System.NonSerialized]
    public NetState latestState = new NetState();
    [System.NonSerialized]
    public NetState lastState = new NetState();
    /// <summary>
    /// The update gap measured in send intervals: 1 means updates are arriving on schedule.
    /// </summary>
    [System.NonSerialized]
    public float lagFactor = 1f;
    Quaternion bad = new Quaternion(0f,0f,0f,-1f);
    
    public override void Initialize() {
        base.Initialize();
        // With drag off, the velocities set between updates persist instead of decaying.
        RealPhysicsActive(false);
    }
    
    public void RealPhysicsActive(bool setting) {
        if (setting) {//on
            physical.positionRB.drag = physical.originalDrag;
            physical.positionRB.angularDrag = physical.originalAngularDrag;
        } else {//off
            physical.positionRB.drag = 0f;
            physical.positionRB.angularDrag = 0f;
        }
    }
    
    protected void PositionVelocity() {
        // Velocity is the remaining offset times sendRate and lagFactor, so at a lagFactor of 1
        // the body closes the gap in one send interval.
        physical.positionRB.velocity = (latestState.position - physical.GetPosition()) * ShPhysical.sendRate * lagFactor;
    }

    
    protected void RotationVelocity() {
        var delta = latestState.rotation * Quaternion.Inverse(physical.GetRotation());
        if (delta != bad) {//seems to happen when difference is impossibly big when lag is really bad
            float angle;
            Vector3 axis;
            delta.ToAngleAxis(out angle, out axis);
            // ToAngleAxis returns 0 to 360 degrees; DeltaAngle maps that to -180 to 180, so 270
            // becomes -90 and the body turns the short way.
            angle = Mathf.DeltaAngle(0f, angle);
            physical.positionRB.angularVelocity = axis * angle * Mathf.Deg2Rad * ShPhysical.sendRate * lagFactor;
        }
    }
    
    protected virtual void SetVelocities() {
        PositionVelocity();
        RotationVelocity();
    }
    
    public void UpdateLatestState(Vector3 position, Quaternion rotation) {
        lastState.Set(latestState);
        latestState.Set(Time.time, position, rotation, physical.GetStance());
        // Seconds between the two updates multiplied by sendRate gives the gap in send intervals.
        lagFactor = (latestState.timestamp - lastState.timestamp) * ShPhysical.sendRate;
        if (lagFactor > 1.5f) {//Healthly playback is 1 sendTime, so assume packet loss which skewes sync and transmutes occasional large discreptencies to small jumps since lagFactor >= 2
            // Subtracting all but one whole interval keeps only the fractional part above one: 2.2
            // becomes 1.2, and 3.6 becomes 0.6.
            lagFactor -= Mathf.Round(lagFactor) - 1;
        }
        SetVelocities();
    }
    
    protected virtual void OnEnable() {
        StartCoroutine(Resetter());
    }
    
    IEnumerator Resetter() {
        // Every 5 s, an entity not driven by the local player that has received no update for two
        // send intervals is moved straight to its latest state.
        WaitForSeconds delay = new WaitForSeconds(5f);//Reset delay
        while (true) {
            yield return delay;
            if (physical.ActiveController() != clManager.myPlayer && Time.time - latestState.timestamp > 2f / ShPhysical.sendRate) {//Set Position if not receiving updates
                physical.SetTransform(latestState.position, latestState.rotation);
            }
        }
    }
    
    public override void ClActivateEntity(NetworkReader reader) {
        base.ClActivateEntity(reader);
        // After the base boolean, the message carries position, rotation, velocity and angular
        // velocity, in that order.
        ResetTransformAndStates(reader.ReadVector3(), reader.ReadQuaternion());
        physical.positionRB.velocity = reader.ReadVector3();
        physical.positionRB.angularVelocity = reader.ReadVector3();
    }
    
    protected void OnCollisionEnter(Collision collision) {
        if (!collisionSource || !isActiveAndEnabled) {
            return;
        }
        // Only the speed along the first contact's normal counts toward the impact.
        float verticalImpactVelocity = Vector3.Dot(collision.relativeVelocity, collision.contacts[0].normal);
        if (verticalImpactVelocity > entity.manager.collisionDamageMinimum) {
            // The minimum is subtracted so that volume starts from zero: an impact 4 above the
            // minimum gives a volume of 0.4.
            verticalImpactVelocity -= entity.manager.collisionDamageMinimum;
            collisionSource.clip = collisionClips[Random.Range(0, collisionClips.Length)];
            collisionSource.volume = verticalImpactVelocity * 0.1f;
            collisionSource.Play();
        }
    }
    
    public override void ResetTransformAndStates(Vector3 position, Quaternion rotation) {
        base.ResetTransformAndStates(position, rotation);
        // Both states are set to the same moment, so the next update measures its gap from this
        // reset.
        latestState.Set(Time.time, position, rotation, physical.GetStance());
        lastState.Set(latestState);
    }
}
