/// <summary>
/// Holds the jail's white and black scores and registers itself as manager.jail before base
/// initialization runs. DestroyExtras also removes the SvJail information canvas.
/// </summary>
public class ShJail : ShEntity
{
    public SvJail svJail;
    public ClJail clJail;

    [System.NonSerialized]
    public byte whiteScore;
    [System.NonSerialized]
    public byte blackScore;

    public override void Initialize()
    {
        manager.jail = this;
        base.Initialize();
    }

    public override void DestroyExtras()
    {
        base.DestroyExtras();
        UnityEngine.Object.Destroy(svJail.informationCanvasObject);
        svJail.informationCanvasObject = null;
    }
}
