/*
 * Pooled hit effect: Initialize caches each slot's Transform, ParticleSystem and AudioSource in
 * arrays indexed like the base buffer, and each Execute takes the next slot in the ring, attaches
 * it to the hit object, places it at the hit point and plays its particles and sound.
 */
using UnityEngine;

public class ParticleBuffer : Buffer
{

    protected Transform[] transforms;
    private AudioSource[] audioSources;
    private ParticleSystem[] particles;

    public override void Initialize(GameObject prefab, int maxCapacity)
    {
        base.Initialize(prefab, maxCapacity);
        transforms = new Transform[maxCapacity];
        audioSources = new AudioSource[maxCapacity];
        particles = new ParticleSystem[maxCapacity];
        for (int i = 0; i < capacity; ++i)
        {
            transforms[i] = buffer[i].GetComponent<Transform>();
            particles[i] = buffer[i].GetComponent<ParticleSystem>();
            audioSources[i] = buffer[i].GetComponent<AudioSource>();
        }
    }

    public virtual void Execute(RaycastHit hit, Transform parent)
    {
        Increment();
        // Particles just get move to hit destination.
        transforms[index].SetParent(parent);
        // FromToRotation turns the effect's forward axis onto the surface normal, so the effect
        // points out of the hit surface.
        transforms[index].SetPositionAndRotation(hit.point, Quaternion.FromToRotation(Vector3.forward, hit.normal));
        buffer[index].SetActive(true);
        particles[index].Play();
        audioSources[index].Play();
    }

}
