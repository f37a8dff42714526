/*
 * Manages a serialized Light. Initialize removes it after base setup, while InitializeOnPlayer
 * enables it after its own base setup.
 */
using UnityEngine;

public class ShLight : ShEquipable
{
	#region Variables

	[SerializeField] private Light lightSource = null;

	#endregion
	#region Methods

	public override void Initialize()
	{
		base.Initialize();
		Destroy(lightSource);
		lightSource = null;
	}

	public override void InitializeOnPlayer(ShPlayer player)
	{
		base.InitializeOnPlayer(player);

		lightSource.enabled = true;
	}

	#endregion
}
