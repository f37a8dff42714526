/// <summary>
/// Server exit door with no behaviour beyond the door base.
/// </summary>
public class SvExit : SvDoor
{
    public SvExit() { }
}
