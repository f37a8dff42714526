/// <summary>
/// Subclass of SvItem that adds no members of its own.
/// </summary>
public class SvWearable : SvItem
{
}
