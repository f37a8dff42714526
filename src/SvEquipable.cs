/*
 * Declares no members of its own; all behavior comes from SvItem.
 */
using UnityEngine;

public class SvEquipable : SvItem
{
    #region Variables

    #endregion
}
