/*
 * Serializable pair of a transform and the local axis it spins about.
 */
using UnityEngine;

[System.Serializable]
public sealed class Rotatable
{
    public Transform transform;
    public Vector3 axis;
}
