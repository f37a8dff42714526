/*
 * Reports traffic when either of two rays, cast from left and right along their forward axes for
 * range units, hits the physical layer.
 */
using Opus;
using UnityEngine;

public class Junction : MonoBehaviour
{
    [SerializeField] private float range;
    [SerializeField] private Transform left;
    [SerializeField] private Transform right;

    public bool HasTraffic()
    {
        return Physics.Raycast(left.position, left.forward, range, MaskIndex.physicalMask) || Physics.Raycast(right.position, right.forward, range, MaskIndex.physicalMask);
    }
}
