/*
 * Turns particle hits into marks: each hit moves the next child of myTransform to the first
 * collision point, faces it along the surface normal and shows it.
 */
using UnityEngine;
using System.Collections.Generic;

public class Blood : MonoBehaviour
{
    [SerializeField] private Transform myTransform;
    [SerializeField] private ParticleSystem particles;
    private List<ParticleCollisionEvent> collisionEvents;
    private int index;

    void Start()
    {
        collisionEvents = new List<ParticleCollisionEvent>();
    }
    void OnParticleCollision(GameObject other)
    {
        // After every child is placed, later hits are ignored; index never goes back.
        if(index < myTransform.childCount)
        {
            particles.GetCollisionEvents(other, collisionEvents);
            Transform child = myTransform.GetChild(index);
            child.position = collisionEvents[0].intersection;
            child.rotation = Quaternion.LookRotation(collisionEvents[0].normal);
            child.gameObject.SetActive(true);
            index++;
        }
    }
}
