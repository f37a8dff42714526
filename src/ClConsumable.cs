/*
 * Adds a Consume action for items on an unequipped button. Choosing it tells the player to consume
 * this entity's index and plays a clip on the player's consumable audio source.
 */
using UnityEngine;

public class ClConsumable : ClPlaceable
{
    #region Variables
    [SerializeField]
    private ConsumableIndex consumableIndex;
    #endregion
    #region Methods
    public override void RefreshActions()
    {
        base.RefreshActions();
        actions.Add(new Action("Consume", ConsumeTest, ConsumeAction));
    }

    public bool ConsumeTest()
    {
        return ButtonTest() && buttonInfo.type == ButtonType.Unequipped;
    }

    public void ConsumeAction()
    {
        buttonInfo.myPlayer.Consume(entity.index);
        // consumableIndex is cast to int to pick from the manager's consumableClips array, so the
        // enum order must match that array.
        buttonInfo.myPlayer.clPlayer.consumableSource.clip = buttonInfo.manager.clManager.consumableClips[(int)consumableIndex];
        buttonInfo.myPlayer.clPlayer.consumableSource.Play();
    }
    #endregion
}
