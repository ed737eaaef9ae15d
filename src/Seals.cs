/*
 * Tracks stamped valuables by PhotonView ViewID. Apply lowers an item's value, multiplies its mass
 * and attaches a SealTag; Tear divides the mass back and detaches the tag. TearTick uses the given
 * HuissierAI to build a shake score for each grabbed, unwatched item, and reports progress in five
 * buckets through ai.SealProgress. When the score reaches the threshold, it calls ai.Unseal.
 * SetProgress writes a bucket onto the tag, HintTick shows a local prompt, and entries whose
 * object was destroyed are pruned on the next Apply.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Huissier;

// ---- Seals ---------------------------------------------------------------------
// An item an enforcer has stamped: its value drops, its mass is multiplied, and it carries
// a SealTag. Shaking a held item while the enforcer is not watching tears the seal off
// and restores its mass.

internal static class Seals
{
    internal class Info
    {
        /// <summary>
        /// The item's PhotonView ViewID, which is also its key in map.
        /// </summary>
        public int Id;
        public ValuableObject V = null!;
        public PhysGrabObject P = null!;
        public SealTag? Tag;
        public bool Torn;
        /// <summary>
        /// Shake score, built from velocity changes while the item is held and decaying over time.
        /// </summary>
        public float Shake;                // accumulator
        /// <summary>
        /// Time until the watch check is repeated; Seen caches its last result.
        /// </summary>
        public float SeenTimer;
        public bool Seen;
        public Vector3 LastVel;
        public int Bucket;                 // 0..4, what tags currently show
        public float MassMult = 1f;        // applied to the body's mass
    }

    private static readonly Dictionary<int, Info> map = new();
    /// <summary>
    /// A reused list, so that keys are removed after the dictionary has been enumerated.
    /// </summary>
    private static readonly List<int> dead = new();

    /// <summary>
    /// Get returns null for untracked items, so both checks are false for them.
    /// </summary>
    public static bool IsSealed(PhysGrabObject p) => Get(p) is { Torn: false };
    public static bool IsTorn(PhysGrabObject p) => Get(p) is { Torn: true };

    private static Info? Get(PhysGrabObject p)
    {
        if (!p || !p.photonView) return null;
        // The P == p check rejects an entry whose ViewID now belongs to a different object.
        return map.TryGetValue(p.photonView.ViewID, out var i) && i.P == p ? i : null;
    }

    private static void Prune()
    {
        dead.Clear();
        foreach (var kv in map) if (kv.Value.P == null) dead.Add(kv.Key);
        foreach (var id in dead) map.Remove(id);
    }

    // ---- Act ---------------------------------------------------------------
    public static void Apply(int id, float newValue, float massMult)
    {
        Prune();
        var view = PhotonView.Find(id);
        if (!view) return;
        var v = view.GetComponent<ValuableObject>();
        var p = view.GetComponent<PhysGrabObject>();
        if (!v || !p) return;
        if (map.TryGetValue(id, out var existing))
        {
            // A torn item can be stamped again: the entry is replaced and its mass is multiplied
            // once more.
            if (existing.P == p && !existing.Torn) return;       // already stamped
        }

        float oldValue = v.dollarValueCurrent;
        v.dollarValueCurrent = newValue;
        // A 2 kg item with a multiplier of 3 becomes 6 kg; the rigidbody mass is synced to match.
        p.massOriginal *= massMult;
        if (p.rb) p.rb.mass = p.massOriginal;

        var i = new Info { Id = id, V = v, P = p, MassMult = massMult, LastVel = Vector3.zero };
        i.Tag = SealTag.Create(p);
        map[id] = i;

        // The popup only appears for a loss of at least 1; for example, going from 1000 to 600
        // shows 400.
        if (WorldSpaceUIParent.instance && oldValue - newValue >= 1f)
            WorldSpaceUIParent.instance.ValueLostCreate(p.midPoint, Mathf.RoundToInt(oldValue - newValue));
    }

    public static void Tear(int id)
    {
        if (!map.TryGetValue(id, out var i) || i.Torn || !i.P) return;
        i.Torn = true;
        // The 0.01 floor prevents division by zero when the multiplier is zero.
        i.P.massOriginal /= Mathf.Max(0.01f, i.MassMult);
        if (i.P.rb) i.P.rb.mass = i.P.massOriginal;
        if (i.Tag) i.Tag!.TearOff();
        Sounds.Play(Sounds.Tear, i.P.midPoint, 0.7f, 1.6f);
    }

    // ---- Shake detection ---------------------------------------------------
    public static void TearTick(HuissierAI ai, float dt)
    {
        float thresh = Plugin.CfgTearShake.Value;
        if (thresh <= 0f) return;
        // With a config value of 1.5, an item must build up 24 shake to tear.
        float need = 16f * thresh;

        foreach (var i in map.Values)
        {
            if (i.Torn || !i.P || !i.P.rb || Stash.IsHidden(i.Id)) continue;
            var vel = i.P.rb.linearVelocity;
            // The velocity change since the last tick acts as the shaking signal.
            float dv = (vel - i.LastVel).magnitude;
            i.LastVel = vel;
            // A released item loses 6 per second and cannot tear.
            if (i.P.playerGrabbing.Count == 0) { i.Shake = Mathf.Max(0f, i.Shake - 6f * dt); Report(ai, i, need); continue; }

            // Shaking does not count while the enforcer watches the item.
            i.SeenTimer -= dt;
            // The watch check runs at most every 0.25 s.
            if (i.SeenTimer <= 0f) { i.SeenTimer = 0.25f; i.Seen = ai.WatchesPoint(i.P.midPoint, 6f); }
            if (i.Seen) continue;

            // Each tick adds dv, scaled by a mass multiplier of at least 1 and capped at 3, then
            // subtracts 4 per second.
            i.Shake = Mathf.Max(0f, i.Shake + Mathf.Min(dv * Mathf.Max(1f, i.MassMult), 3f) - 4f * dt);
            Report(ai, i, need);
            if (i.Shake >= need) { i.Shake = 0f; ai.Unseal(i.P); }
        }
    }

    private static void Report(HuissierAI ai, Info i, float threshold)
    {
        // A score of 12 against a need of 24 gives floor(2.5) = 2; the bucket is reported only
        // when it changes.
        int bucket = Mathf.Clamp(Mathf.FloorToInt(i.Shake / threshold * 5f), 0, 4);
        if (bucket == i.Bucket) return;
        i.Bucket = bucket;
        ai.SealProgress(i.Id, bucket);
    }

    public static void SetProgress(int id, int bucket)
    {
        // Maps bucket 0..4 onto progress 0..1; bucket 4 gives 1.
        if (map.TryGetValue(id, out var i) && i.Tag) i.Tag!.progress = bucket / 4f;
    }

    public static List<PhysGrabObject> AllSealed()
    {
        var list = new List<PhysGrabObject>();
        foreach (var i in map.Values) if (!i.Torn && i.P) list.Add(i.P);
        return list;
    }

    // Prompt that seals loosen with a shake, at most every 20 s for the same item.
    private static float hintAt = -99f;
    private static int hintItem = -1;

    public static void HintTick()
    {
        var g = PhysGrabber.instance;
        // Only the local player's grabber is checked.
        var sealed_ = g && g.grabbed ? g.grabbedPhysGrabObject : null;
        if (!sealed_ || !sealed_.photonView || !IsSealed(sealed_) || Plugin.CfgTearShake.Value <= 0f) return;

        int vid = sealed_.photonView.ViewID;
        // The same item is hinted at most once per 20 s, while switching to another item shows the
        // hint at once.
        if (vid == hintItem && Time.time - hintAt < 20f) return;
        hintItem = vid; hintAt = Time.time;
        SemiFunc.UIFocusText(Lang.M("shake"), Color.white, new Color(1f, 0.35f, 0.3f), 4f);
    }
}
