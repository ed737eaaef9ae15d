/*
 * Hide finds an item by its PhotonView id, records its scale and whichever colliders and renderers
 * were enabled, and turns those colliders off at once. It then either shrinks the item over 0.3
 * seconds on the host's coroutine or, with no active host, turns the renderers off at once.
 * Entries live in a static map keyed by view id. Show undoes only what was recorded and stops a
 * pending shrink, and ShowAllHostedBy does this for every entry started through one host.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Huissier;

// Hides a confiscated item locally: its colliders are switched off, it shrinks away and its
// renderers are switched off. Show restores scale, colliders and renderers.
internal static class Stash
{
    private class Entry
    {
        public Transform T;
        public Vector3 Scale;
        public Coroutine Co;
        public MonoBehaviour Host;
        public List<Collider> Cols = new();
        public List<Renderer> Rends = new();
    }

    private static readonly Dictionary<int, Entry> map = new();

    public static bool IsHidden(int id) => map.ContainsKey(id);

    public static void Hide(int id, MonoBehaviour host, Transform toward)
    {
        // A second Hide is ignored, so the recorded scale is never replaced by an already shrunken
        // one.
        if (map.ContainsKey(id)) return;
        var pv = PhotonView.Find(id);
        if (!pv) return;
        var e = new Entry { T = pv.transform, Scale = pv.transform.localScale, Host = host };
        // Only enabled parts are recorded, so Show never turns on parts that were off before.
        foreach (var c in pv.GetComponentsInChildren<Collider>(true))
            if (c.enabled) { e.Cols.Add(c); c.enabled = false; }
        foreach (var r in pv.GetComponentsInChildren<Renderer>(true))
            if (r.enabled) e.Rends.Add(r);
        map[id] = e;
        if (host && host.isActiveAndEnabled) e.Co = host.StartCoroutine(Shrink(e));
        else foreach (var r in e.Rends) if (r) r.enabled = false;
    }

    private static IEnumerator Shrink(Entry e)
    {
        float t = 0;
        while (t < 0.3f && e.T)
        {
            t += Time.deltaTime;
            e.T.localScale = e.Scale * Mathf.Lerp(1, 0.12f, t / 0.3f);
            yield return null;
        }
        foreach (var r in e.Rends) if (r) r.enabled = false;
        // The scale is put back once the renderers are off, so the hidden item keeps its true
        // size.
        if (e.T) e.T.localScale = e.Scale;
    }

    public static void ShowAllHostedBy(MonoBehaviour host)
    {
        // The ids are copied first because Show removes entries from the map, which cannot change
        // while it is being enumerated.
        var ids = new List<int>();
        foreach (var kv in map)
            if (kv.Value.Host == host) ids.Add(kv.Key);
        foreach (int id in ids) Show(id);
    }

    public static void Show(int id)
    {
        if (!map.TryGetValue(id, out var e)) return;
        // The entry is removed before the destroyed check, so entries for items that no longer
        // exist are still dropped.
        map.Remove(id);
        if (e.Co != null && e.Host) e.Host.StopCoroutine(e.Co);
        if (!e.T) return;
        e.T.localScale = e.Scale;
        foreach (var c in e.Cols) if (c) c.enabled = true;
        foreach (var r in e.Rends) if (r) r.enabled = true;
    }
}
