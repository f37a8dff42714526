/// <summary>
/// Adds no members; ClConsumable, ClDrugMaterial, ClFurniture, ClProcessor and ClSeed derive from
/// it.
/// </summary>
public class ClPlaceable : ClUsable
{
}
