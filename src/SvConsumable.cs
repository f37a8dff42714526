/*
 * Declares no members of its own; all behavior comes from SvPlaceable.
 */
using UnityEngine;

public class SvConsumable : SvPlaceable
{
}
