/// <summary>
/// Subclass of SvEntity that adds no members of its own.
/// </summary>
public class SvSafe : SvEntity
{
}
