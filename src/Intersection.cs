/*
 * Holds two groups of lights, one for each crossing direction.
 */
using UnityEngine;

public class Intersection : MonoBehaviour
{
    public Light[] lonFlares;
    public Light[] latFlares;
}
