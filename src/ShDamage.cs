/*
 * Shared damage entity type with no members beyond ShDestroyable.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ShDamage : ShDestroyable {
}
