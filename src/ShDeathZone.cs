/*
 * A shrinking circular zone. Enabling resets the radius to 1500, and each physics step cuts it by
 * 6 per second while scaling the position transform's x and z to match. At zero, the radius is
 * clamped and the zone's renderers are hidden. SvDeathZone reads this radius to decide who is
 * outside.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ShDeathZone : ShEntity {
    
    [System.NonSerialized]
    public float radius;
    
    protected void OnEnable(){
        radius = 1500f;
    }
    
    protected void FixedUpdate() {
        if (radius > 0) {
            radius -= Time.deltaTime*6f;
            var scale = GetPositionT().localScale;
            GetPositionT().localScale = new Vector3(radius, scale.y, radius);
        } else {
            // At 6 per second, a full zone reaches zero after 250 s.
            radius = 0f;
            if (renderers != null) {
                foreach (Renderer render in renderers) {
                    render.enabled = false;
                }
            }
        }
    }
}
