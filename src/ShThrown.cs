using UnityEngine;

// A generic thrown entity with a rigidbody, holds references
public class ShThrown : ShPhysical
{
    public SvThrown svThrown;

    public ShThrown() { }

    public override void Spawn(Vector3 position, Quaternion rotation, Transform placeT)
    {
        base.Spawn(position, rotation, placeT);

        // Only the server sets the launch velocity.
        if (manager.isServer)
            positionRB.velocity = GetPositionT().forward * svThrown.velocity;
    }
}
