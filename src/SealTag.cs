/*
 * Creates a seal object from PrefabBuilder's mesh and material, binds it to one item, and starts
 * it at zero scale. Each frame, LateUpdate joins the item's visible renderer bounds, puts the seal
 * just above their top, turns it to face the camera horizontally, tilts it with a spring-driven
 * sway and grows it in with an overshoot. TearOff switches LateUpdate into a 0.6 second spinning
 * fly-away, after which the object destroys itself. The progress field is only read here, where it
 * strengthens the sway.
 */
using UnityEngine;

namespace Huissier;

// The seal floating above an item. It follows the item's rendered bounds in LateUpdate and
// destroys itself once the item is gone.
public class SealTag : MonoBehaviour
{
    private PhysGrabObject target;
    private Renderer[] itemRends;
    private MeshRenderer mr;
    private float pop;
    private float sway, swayV;
    private Vector3 lastPos;
    internal float progress;    // 0..1 during wind-up: seal sways harder

    /// <summary>
    /// A negative value means no tear is running; TearOff sets it to zero and LateUpdate then
    /// counts it up in seconds.
    /// </summary>
    private float tearT = -1f;

    internal static SealTag Create(PhysGrabObject p)
    {
        // Returns null when the mesh has not been built, so callers must handle a missing seal.
        if (PrefabBuilder.SealMesh == null) return null;
        var go = new GameObject("Huissier Seal");
        go.AddComponent<MeshFilter>().sharedMesh = PrefabBuilder.SealMesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = PrefabBuilder.SealMaterial;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var t = go.AddComponent<SealTag>();
        t.target = p;
        t.mr = mr;
        // The renderer list is taken once, inactive ones included, so renderers added to the item
        // later are never tracked.
        t.itemRends = p.GetComponentsInChildren<Renderer>(true);
        t.lastPos = p.transform.position;
        go.transform.localScale = Vector3.zero;
        return t;
    }

    internal void TearOff() => tearT = 0f;

    private void LateUpdate()
    {
        if (!target) { Destroy(gameObject); return; }
        float dt = Time.deltaTime;

        bool alive = target.gameObject.activeInHierarchy;
        Bounds b = default;
        bool any = false;
        if (alive) foreach (var r in itemRends)
        {
            if (!r || !r.enabled || r is ParticleSystemRenderer) continue;
            if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
        }
        // If the item is inactive or has no usable renderer, the seal is hidden and the frame ends
        // before lastPos or the sway are updated.
        mr.enabled = any;
        if (!any) return;

        Vector3 pos = new Vector3(b.center.x, b.max.y + 0.08f, b.center.z);
        // A zero frame time would divide by zero, so velocity falls back to zero.
        Vector3 vel = dt > 0 ? (target.transform.position - lastPos) / dt : Vector3.zero;
        lastPos = target.transform.position;

        // Damped pendulum driven by movement and wind-up, overshooting into tilt.
        float drive = Mathf.Clamp(vel.magnitude * 5f, 0f, 30f) + progress * 25f;
        // This is a spring toward an oscillating target, with stiffness 30 and damping 6; drive is
        // at most 30 from movement plus 25 at full progress, but the tilt is clamped to ±35
        // degrees below.
        swayV += (drive * Mathf.Sin(Time.time * 23f) - sway) * 30f * dt - swayV * 6f * dt;
        sway += swayV * dt * 10f;

        var cam = Camera.main;
        Vector3 d = cam ? pos - cam.transform.position : Vector3.forward;
        d.y = 0;
        // With the camera straight above, the flattened direction is near zero, and LookRotation
        // needs a non-zero vector.
        if (d.sqrMagnitude < 1e-4f) d = Vector3.forward;
        Quaternion rot = Quaternion.LookRotation(d.normalized, Vector3.up) * Quaternion.Euler(0, 0, Mathf.Clamp(sway, -35f, 35f));

        float scale;
        if (tearT >= 0f)
        {
            tearT += dt;
            pos += Vector3.up * tearT * 1.2f;
            rot *= Quaternion.Euler(0, tearT * 720f, tearT * 360f);
            // The scale shrinks linearly, so at tearT 0.3 it is 0.65 and at 0.6 it reaches zero,
            // just before the destroy.
            scale = 1.3f * Mathf.Clamp01(1f - tearT / 0.6f);
            if (tearT > 0.6f) { Destroy(gameObject); return; }
        }
        else
        {
            pop = Mathf.Min(1f, pop + dt * 3.5f);
            float u = pop - 1f;
            // At pop 0, u is -1 and the scale is 0; at pop 0.7 it is about 1.4, overshooting, then
            // it settles at 1.3 when pop reaches 1.
            scale = 1.3f * (1f + 2.7f * u * u * u + 1.7f * u * u);   // ease-out back
        }
        transform.SetPositionAndRotation(pos, rot);
        transform.localScale = Vector3.one * scale;
    }
}
