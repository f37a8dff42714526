/*
 * Declares no members of its own; all behavior comes from ShPlaceable.
 */
using UnityEngine;

public class ShDrugMaterial : ShPlaceable
{
}
