/*
 * Client-side death zone type with no members beyond ClEntity.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ClDeathZone : ClEntity {
}
