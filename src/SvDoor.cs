/*
 * Server door base that links a key item and the paired door. It adds its local scale as the fifth
 * initialize argument, which client doors read back as scale.
 */
using UnityEngine;
using UnityEngine.Networking;

public abstract class SvDoor : SvEntity
{
    public ShItem key;
    public ShDoor other;

    protected SvDoor() { }

    public override void InitializeParameters(ref object[] initializeArgs, bool isPlayer)
    {
        if (initializeArgs == null)
            initializeArgs = new object[5];
        base.InitializeParameters(ref initializeArgs, isPlayer);
        initializeArgs[4] = entity.GetPositionT().localScale;
    }
}
