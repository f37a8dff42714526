/*
 * Declares no members of its own; all behavior comes from SvHitscan.
 */
using UnityEngine;

public class SvWeapon : SvHitscan
{
}
