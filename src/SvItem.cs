/// <summary>
/// Abstract subclass of SvEntity that adds no members of its own.
/// </summary>
public abstract class SvItem : SvEntity
{
}
