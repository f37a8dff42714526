/*
 * Declares no members of its own; all behavior comes from ClEquipable.
 */
using UnityEngine;

public class ClLight : ClEquipable
{
}
