/*
 * Holds the linked ClEquipable, a grip, and a moveSpeed that defaults to 1.
 */
using UnityEngine;

public class ShEquipable : ShItem
{
    #region Variables

    public ClEquipable clEquipable;
    public Grip grip;
    public float moveSpeed = 1f;
    #endregion
}
