using System;
using UnityEngine;

namespace Huissier;

// Shared reach/line-of-sight maths.
//
// Each player gets one eye point and three body points; sight needs any body point
// with a clear line, a strike needs a body point within range with a clear line.
internal static class Reach
{
    internal const float HeavyMass = 4f;
    internal const float UnreachableNear = 3f;
    internal const float UnreachableTime = 3f;

    /// <summary>
    /// Shared buffers: Points returns the same array on every call, and at most 32 hits per cast
    /// are examined.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[32];
    private static readonly Vector3[] pts = new Vector3[3];
    private static int mask;
    private static int Mask
    { get
        {
            // Zero means the mask is not computed yet.
            if (mask == 0) mask = LayerMask.GetMask(
                "Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");
            return mask;
        }
    }

    // Canonical eye: first-person camera; remote and tumbling players fall back to their existing shape.
    internal static Vector3 Eye(PlayerAvatar p)
    {
        if (p.tumble && p.tumble.isTumbling)
            return p.tumble.transform.position + Vector3.up * 0.2f;
        if (p.isLocal)
        {
            var cam = Camera.main;
            if (cam) return cam.transform.position;
            if (p.localCamera) return p.localCamera.transform.position;
        }
        else if (p.clientCameraPosition != Vector3.zero)
            return p.clientCameraPosition;
        // Fallback eye height is 0.9 crouching and 1.5 standing.
        return p.transform.position + Vector3.up * (p.isCrouching ? 0.9f : 1.5f);
    }

    // Eye · midpoint · chest. An eye too low or too far from the feet is replaced by a standing height.
    internal static Vector3[] Points(PlayerAvatar p)
    {
        var foot = p.tumble && p.tumble.isTumbling ? p.tumble.transform.position - Vector3.up * 0.2f : p.transform.position;
        var eye = Eye(p);
        // For example, a stale eye at the world origin lies more than 3 away and is replaced by
        // foot plus 1.5.
        if (eye.y < foot.y + 0.3f || (eye - foot).magnitude > 3f)
            eye = foot + Vector3.up * 1.5f;
        // With feet at y=0 and eye at 1.5, the points are 1.5, 0.825 and 0.25.
        pts[0] = eye; pts[1] = Vector3.Lerp(foot, eye, 0.55f); pts[2] = foot + Vector3.up * 0.25f;
        return pts;
    }

    // Back-face hits are enabled for the cast; trigger volumes are ignored.
    internal static bool Solid(Vector3 a, Vector3 b, Func<PhysGrabObject, bool>? ignore = null)
    {
        var d = b - a;
        float len = d.magnitude;
        // Segments under 2 cm count as clear.
        if (len < 0.02f) return false;
        int n;
        bool back = Physics.queriesHitBackfaces;
        // Global setting, restored in finally so other queries keep their own behaviour.
        Physics.queriesHitBackfaces = true;
        try { n = Physics.RaycastNonAlloc(a, d / len, hits, len, Mask, QueryTriggerInteraction.Ignore); }
        finally { Physics.queriesHitBackfaces = back; }

        for (int i = 0; i < n; i++)
        {
            var c = hits[i].collider;
            // Enemies and players never block.
            if (!c || c.GetComponentInParent<EnemyRigidbody>() || c.GetComponentInParent<PlayerAvatar>()) continue;
            var pgo = c.GetComponentInParent<PhysGrabObject>();
            if (!pgo && c.attachedRigidbody && !c.attachedRigidbody.isKinematic) continue; // loose bodies don't block
            // Tumbling players, light objects (under HeavyMass), held objects and ignored objects
            // don't block.
            if (pgo && (pgo.GetComponent<PlayerTumble>() || !pgo.rb || pgo.rb.mass < HeavyMass
                        || pgo.playerGrabbing.Count > 0 || ignore != null && ignore(pgo))) continue;
            return true;
        }
        return false;
    }

    // Vision: any body point clear.
    internal static bool Sees(Vector3 from, PlayerAvatar p, Func<PhysGrabObject, bool>? ignore = null)
    {
        var pts = Points(p);
        for (int i = 0; i < pts.Length; i++)
            if (!Solid(from, pts[i], ignore)) return true;
        return false;
    }

    // Attack: any point in reach with a clear line.
    internal static bool CanStrike(Vector3 from, PlayerAvatar p, float range, Func<PhysGrabObject, bool>? ignore = null)
    {
        var pts = Points(p);
        for (int i = 0; i < pts.Length; i++)
            if ((pts[i] - from).magnitude <= range && !Solid(from, pts[i], ignore)) return true;
        return false;
    }
}
