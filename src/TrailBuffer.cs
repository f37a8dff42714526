/*
 * Pooled tracer lines: Execute takes the next LineRenderer in the ring, sets its two endpoints and
 * starts a coroutine that shows the line for half a second while it widens and fades, then hides
 * it.
 */
using System.Collections;
using UnityEngine;

public class TrailBuffer : Buffer
{

    private LineRenderer[] lineRenderers;

    public override void Initialize(GameObject prefab, int maxCapacity)
    {
        base.Initialize(prefab, maxCapacity);
        lineRenderers = new LineRenderer[maxCapacity];
        for (int i = 0; i < capacity; ++i)
            lineRenderers[i] = buffer[i].GetComponent<LineRenderer>();
    }

    public void Execute(Vector3 start, Vector3 end)
    {
        Increment();
        lineRenderers[index].SetPosition(0, start);
        lineRenderers[index].SetPosition(1, end);
        StartCoroutine(TrailCoroutine());
    }

    public IEnumerator TrailCoroutine()
    {
        // Read before the first yield, which still runs inside StartCoroutine, so this is the slot
        // Execute just set.
        LineRenderer currentTrail = lineRenderers[index];
        currentTrail.gameObject.SetActive(true);
        float lifespan = 0.5f;
        float endTime = Time.time + lifespan;
        while (Time.time < endTime)
        {
            float timeLeft = endTime - Time.time;
            // Example: 0.2 s in, timeLeft is 0.3, width 0.6 and alpha 0.3; the width nears 1.5 as
            // the alpha nears 0.
            float width = (lifespan - timeLeft) * 3.0f;
            currentTrail.startWidth = currentTrail.endWidth = width;
            Color color = new Color(0.5f, 0.5f, 0.5f, timeLeft);
            currentTrail.startColor = currentTrail.endColor = color;
            yield return new WaitForFixedUpdate();
        }
        currentTrail.gameObject.SetActive(false);
    }

}
