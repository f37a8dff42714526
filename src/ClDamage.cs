/*
 * Client-side damage entity type with no members beyond ClDestroyable.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ClDamage : ClDestroyable {
}
