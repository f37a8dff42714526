/*
 * Declares no members of its own; all behavior comes from SvEquipable.
 */
using UnityEngine;

public class SvLight : SvEquipable
{
}
