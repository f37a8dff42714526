/*
 * Shared rigidbody-backed entity. Before base initialization, Initialize collects colliders from
 * the main transform, makes the body non-kinematic and records its drag values. Teleports clear
 * velocity first, and smooth moves go through the rigidbody. On the server, a reset also pushes a
 * hard state update.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

public class ShPhysical : ShDestroyable
{
    public ClPhysical clPhysical;
    public SvPhysical svPhysical;
    [NonSerialized] public Collider[] colliders;
    [NonSerialized] public float originalDrag;
    [NonSerialized] public float originalAngularDrag;
    public Rigidbody positionRB;
    // Physical state updates sent per second
    public const float sendRate = 10f;

    public ShPhysical() { }

    protected virtual void GetMainColliders()
    {
        colliders = mainT.GetComponents<Collider>();
    }

    public override void Initialize()
    {
        GetMainColliders();

        positionRB.isKinematic = false;
        originalDrag = positionRB.drag;
        originalAngularDrag = positionRB.angularDrag;

        base.Initialize();
    }

    public virtual byte GetStance()
    {
        return 0;
    }

    public override void Reset(Vector3 position, Quaternion rotation, Transform placeT)
    {
        base.Reset(position, rotation, placeT);

        // Only the server records the new pose in its state buffer, as a hard update.
        if (manager.isServer) svPhysical.PushStateUpdate(true);
    }

    public override void SetTransform(Vector3 position, Quaternion rotation)
    {
        // Zeroing both velocities before the jump stops the body from carrying momentum into the
        // new pose.
        positionRB.angularVelocity = positionRB.velocity = Vector3.zero;
        base.SetTransform(position, rotation);

    }

    /// <summary>
    /// Movement all together along with a rotation
    /// </summary>
    public virtual void SmoothTransform(Vector3 position, Quaternion rotation)
    {
        // MovePosition and MoveRotation move the body during the physics step instead of setting
        // the transform directly.
        positionRB.MovePosition(position);
        positionRB.MoveRotation(rotation);
    }
}
