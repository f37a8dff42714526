/*
 * Server thrown object holding its thrower and launch speed; the shared spawn uses the speed as
 * the initial forward velocity.
 */
using UnityEngine;

public class SvThrown : SvPhysical
{
    [System.NonSerialized] public ShPlayer thrower;
    public float velocity;

    public SvThrown() { }
}
