/// <summary>
/// Subclass of ShEntity that adds no members of its own.
/// </summary>
public class ShSafe : ShEntity
{
}
