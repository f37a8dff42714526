/*
 * Client-side effect that keeps the thrown-object behaviour it inherits unchanged.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ClEffect : ClThrown
{
    public ClEffect() { }
}
