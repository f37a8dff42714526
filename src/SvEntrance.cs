/*
 * Server entrance that, on initialize, looks up the place its paired door is in and caches it.
 */
using UnityEngine;

public class SvEntrance : SvDoor
{
    // Non-shared variables
    [System.NonSerialized] public Place place;

    public SvEntrance() { }

    public override void Initialize()
    {
        place = entity.manager.places[other.GetPlaceIndex()];
        base.Initialize();
    }
}
