/*
 * Declares no members of its own; all behavior comes from SvUsable.
 */
using UnityEngine;

public class SvProjectile : SvUsable
{
}
