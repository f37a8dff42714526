/*
 * Shared explosion that keeps the thrown-object behaviour it inherits unchanged.
 */
using UnityEngine;

public class ShExplosion : ShThrown
{
    public ShExplosion() { }
}
