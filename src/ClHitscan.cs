/// <summary>
/// Abstract and empty; ClExtinguisher, ClHealer, ClRetainer and ClWeapon derive from it.
/// </summary>
public abstract class ClHitscan : ClUsable
{
}
