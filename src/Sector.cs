using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A sector is an x,z section on a place (on the ground). It
/// contains all entities that are in this sector.
/// </summary>
public sealed class Sector
{

    #region Instance Variables

    public HashSet<ShEntity> centered = new HashSet<ShEntity>();
    public HashSet<ShEntity> controlled = new HashSet<ShEntity>();

    public Transform placeT;
    public int x, z;

    /// <summary>
    /// Registry shared with other sectors, keyed by place and coordinates.
    /// </summary>
    MultiDictionary<Transform, int, int, Sector> checkSectors;

    #endregion Instance Variables

    #region Constructors

    public Sector(Transform placeT, int x, int z, MultiDictionary<Transform, int, int, Sector> checkSectors)
    {
        this.placeT = placeT;
        this.x = x;
        this.z = z;
        this.checkSectors = checkSectors;
        // The constructor drops any registry entry at its own coordinates.
        checkSectors.Remove(placeT, x, z); // A sector should always be empty when created.
    }

    #endregion Constructors

    #region Adder/Remover Methods

    /// <summary>
    /// After removing, the sector records itself in the registry under its place and coordinates.
    /// This happens even if the entity was not in the set.
    /// </summary>
    public void RemoveCentered(ShEntity e)
    {
        centered.Remove(e);
        checkSectors[placeT, x, z] = this;
    }
    
    public void RemoveControlled(ShEntity e)
    {
        controlled.Remove(e);
        checkSectors[placeT, x, z] = this;
    }

    public void AddCentered(ShEntity entity)
    {
        centered.Add(entity);
    }

    public void AddControlled(ShEntity entity)
    {
        controlled.Add(entity);
    }

    #endregion Adder/Remover Methods

    #region Helper Methods

    /// <summary>
    /// Bounds are inclusive, so they cover (2 * range + 1)^2 sectors. For example, x = 5 with range
    /// 2 gives 3 to 7.
    /// </summary>
    public void GetSectorLimits(int range, out int minX, out int maxX, out int minZ, out int maxZ)
    {
        minX = x - range;
        maxX = x + range;
        minZ = z - range;
        maxZ = z + range;
    }

    /// <summary>
    /// True as soon as any controlled entity's svEntity is not serverside.
    /// </summary>
    public bool PlayerControlled()
    {
        foreach (ShEntity entity in controlled)
            if (!entity.svEntity.IsServerside())
                return true;
        return false;
    }

    public bool PlayerCentered()
    {
        foreach (ShEntity entity in centered)
            if (!entity.svEntity.IsServerside())
                return true;
        return false;
    }

    /// <summary>
    /// How many instances of the type are in the controlled set.
    /// </summary>
    /// <param name="type">Type of ShEntity type.</param>
    /// <returns>How many active instances of that type.</returns>
    public int AreaTypeCount(Type type)
    {
        int count = 0;
        foreach (ShEntity entity in controlled)
            if (type.IsInstanceOfType(entity))
                ++count;
        return count;
    }

    #endregion Helper Methods

}
