/*
 * Client-side door base that reads one extra Vector3 after the shared entity data and applies it
 * as the entity's local scale.
 */
using UnityEngine.Networking;

public abstract class ClDoor : ClEntity
{
    protected ClDoor() { }

    public override void ClEntityData(NetworkReader reader)
    {
        base.ClEntityData(reader);
        entity.GetPositionT().localScale = reader.ReadVector3();
    }
}
