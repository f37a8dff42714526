/*
 * Server side of apartment ownership. A buyer is refused while dead or while already owning an
 * apartment. On purchase the apartment gets a cloned interior at a free offset, taking queued
 * offsets before issuing clones.Count + 1. The clone is recorded by offset, every client is told
 * to build the same clone, and the buyer is told which apartment and place they own.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class SvApartment : SvEntrance
{
    // Shared variable references
    [SerializeField] protected ShApartment apartment;

    public Dictionary<byte, Place> clones = new Dictionary<byte, Place>();
    public Queue<byte> availableOffsets = new Queue<byte>();

    public SvApartment() { }

    public override void Initialize()
    {
        // Registers with the server manager's apartment list before the base setup.
        svManager.apartments.Add(apartment);
        base.Initialize();
    }

    public override bool BuyEntity(ShPlayer buyer)
    {
        if (buyer && !buyer.IsDead())
        {
            if (!buyer.ownedApartment)
            {
                return base.BuyEntity(buyer);
            }
            else
            {
                SendToPlayer(buyer, Channel.Unsequenced, ClPacket.GameMessage, new object[] { "Please sell your old apartment first" });
            }
        }

        return false;
    }

    public override void SvSetOwner(ShPlayer buyer)
    {
        buyer.ownedApartment = apartment;
        byte assignedOffset;
        if (availableOffsets.Count > 0)
        {
            assignedOffset = availableOffsets.Dequeue();
        }
        else
        {
            // With offsets 1 and 2 in use and none queued, the next buyer gets 3.
            assignedOffset = (byte)(clones.Count + 1);
        }
        buyer.svPlayer.ownedOffset = assignedOffset;
        buyer.ownedPlace = entity.manager.CloneInterior((byte)apartment.manager.placesT.childCount, place.GetIndex(), assignedOffset);
        clones[assignedOffset] = buyer.ownedPlace;
        clones[assignedOffset].transform = buyer.ownedPlace.transform;

        SendToAll(Channel.Reliable, ClPacket.CloneInterior, new object[] { buyer.ownedPlace.GetIndex(), place.GetIndex(), assignedOffset });

        SendToPlayer(buyer, Channel.Reliable, ClPacket.ApartmentOwner, new object[] { apartment.ID, buyer.ownedPlace.GetIndex() });
    }
}
