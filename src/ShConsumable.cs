/*
 * Holds a healthBoost value and a statBoost array; no methods.
 */
using UnityEngine;

public class ShConsumable : ShPlaceable
{
    #region Variables

    public float healthBoost;
    public float[] statBoost;
	#endregion
}
