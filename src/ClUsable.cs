/// <summary>
/// Abstract and empty; ClHitscan, ClPhone, ClPlaceable and ClProjectile derive from it.
/// </summary>
public abstract class ClUsable : ClEquipable
{
}
