/// <summary>
/// Abstract subclass of SvEquipable that adds no members of its own.
/// </summary>
public abstract class SvUsable : SvEquipable
{
}
