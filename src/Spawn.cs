using UnityEngine;

/// <summary>
/// Mutable holder for a spawn location. Position and rotation are value copies, while nextWaypoint
/// is a shared reference.
/// </summary>
public sealed class Spawn
{

    public Vector3 position;
    public Quaternion rotation;
    public WaypointNode nextWaypoint;

    /// <summary>
    /// New vehicle spawn.
    /// </summary>
    /// <param name="position">Position vehicle or player should spawn.</param>
    /// <param name="rotation">Rotation.</param>
    /// <param name="nextWaypoint">Starting waypoint.</param>
    public Spawn(Vector3 position, Quaternion rotation, WaypointNode nextWaypoint)
    {
        this.position = position;
        this.rotation = rotation;
        this.nextWaypoint = nextWaypoint;
    }

}
