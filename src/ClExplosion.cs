/*
 * Client-side explosion that keeps the thrown-object behaviour it inherits unchanged.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ClExplosion : ClThrown
{
    public ClExplosion() { }
}
