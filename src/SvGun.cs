/*
 * Declares no members of its own; all behavior comes from SvWeapon.
 */
using UnityEngine;

public class SvGun : SvWeapon
{
}
