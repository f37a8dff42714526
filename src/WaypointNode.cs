using UnityEngine;

/// <summary>
/// One point of a waypoint group. The AI walks or drives from a node to one of its neighbors.
/// </summary>
public class WaypointNode : MonoBehaviour
{
    [System.NonSerialized] public Transform t;
    public WaypointNode[] neighbors;
}
