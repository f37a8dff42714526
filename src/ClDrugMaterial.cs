/*
 * Declares no members of its own; all behavior comes from ClPlaceable.
 */
using UnityEngine;

public class ClDrugMaterial : ClPlaceable
{
}
