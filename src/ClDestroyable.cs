/*
 * Client-side destroyable type with no members beyond ClEntity.
 */
using UnityEngine;

public class ClDestroyable : ClEntity {
}
