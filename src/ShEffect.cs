/*
 * Shared effect that keeps the thrown-object behaviour it inherits unchanged.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ShEffect : ShThrown
{
    public ShEffect() { }
}
