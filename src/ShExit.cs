/// <summary>
/// Shared exit door with no behaviour beyond the door base.
/// </summary>
public class ShExit : ShDoor
{
    public ShExit() { }
}
