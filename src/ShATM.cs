/*
 * Shared ATM entity type with no members beyond ShEntity.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ShATM : ShEntity {
}
