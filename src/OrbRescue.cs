using UnityEngine;
using UnityEngine.AI;

namespace Huissier
{
    /// Brings the orb of a Bailiff killed over a pit back onto solid ground. It keeps the last floor the man stood
    /// on and, while he is over a void, points CustomValuableSpawnTransform at a spot away from the edge.
    internal class OrbRescue : MonoBehaviour
    {
        /// <summary>
        /// Floor checks run every 0.1 s; the spot itself moves every frame.
        /// </summary>
        const float CheckEvery = 0.1f;

        Enemy enemy;
        Transform spot;
        Vector3 safeFloor;
        Vector3 rescue;            // the position retained at the moment of falling
        bool haveSafe;
        bool overVoid;
        bool warned;
        /// Time left until the next floor check.
        float timer;

        /// Adds the component to an enemy, once.
        internal static void Attach(Enemy e)
        {
            // Null, destroyed or already equipped enemies are skipped, so a second call has no
            // effect.
            if (!e || e.GetComponent<OrbRescue>()) return;
            e.gameObject.AddComponent<OrbRescue>().enemy = e;
        }

        Transform Body
        {
            get
            {
                if (enemy.CenterTransform) return enemy.CenterTransform;
                if (enemy.HasRigidbody && enemy.Rigidbody) return enemy.Rigidbody.transform;
                return enemy.transform;
            }
        }

        /// <summary>
        /// A re-enabled enemy forgets its old floor, and a zero timer makes the first LateUpdate
        /// check at once.
        /// </summary>
        void OnEnable() { haveSafe = false; overVoid = false; timer = 0f; }

        void OnDisable()
        {
            if (overVoid && enemy && enemy.HasHealth && enemy.Health && enemy.Health.dead && SemiFunc.IsMasterClientOrSingleplayer())
                Plugin.Log.LogInfo("[Huissier] Killed over a pit: its orb appears on the edge, at " + rescue.ToString("F1"));
        }

        void OnDestroy()
        {
            // Cleared only while the reference is still ours, so a spot set by something else
            // stays.
            if (enemy && spot && enemy.CustomValuableSpawnTransform == spot) enemy.CustomValuableSpawnTransform = null;
            if (spot) Destroy(spot.gameObject);
        }

        void LateUpdate()
        {
            if (!enemy || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Once dead the spot is no longer moved, so it keeps its position from the moment of
            // death.
            if (enemy.HasHealth && enemy.Health && enemy.Health.dead) return;

            if (!spot) spot = new GameObject("Huissier orb spot").transform;
            if (enemy.CustomValuableSpawnTransform != spot)
            {
                if (enemy.CustomValuableSpawnTransform && !warned)
                {
                    warned = true;
                    Plugin.Log.LogInfo("[Huissier] Orb spot already set by something else: left alone.");
                }
                if (enemy.CustomValuableSpawnTransform) return;   // someone else's, we do not touch it
                enemy.CustomValuableSpawnTransform = spot;
            }

            var p = Body.position;
            if ((timer -= Time.deltaTime) <= 0f)
            {
                timer = CheckEvery;

                // The rescue point is computed only on entering the void, so it stays fixed during
                // the fall. Until a floor has been seen, overVoid stays false and the spot follows
                // the man.
                var was = overVoid;
                Vector3 f;
                // With the last floor at y 10 and none under him, he counts as over a void at y
                // 11.4, but not at y 11.6.
                if (OverFloor(p, out f))
                {
                    safeFloor = f;
                    haveSafe = true;
                    overVoid = false;
                }
                else
                    overVoid = haveSafe && p.y < safeFloor.y + 1.5f;   // over a fall, not over a gutter

                if (overVoid && !was) rescue = AwayFromEdge(safeFloor) + Vector3.up * SpotHeight;
            }
            // over a void the spot stays at the rescue point, otherwise it follows the man
            spot.position = overVoid ? rescue : p;
        }

        /// <summary>
        /// Both the lift above the rescue floor and the largest height difference AwayFromEdge
        /// accepts.
        /// </summary>
        const float SpotHeight = 0.6f;

        /// A point on the NavMesh across the closest edge from f, at about the same height, or f itself.
        static Vector3 AwayFromEdge(Vector3 f)
        {
            NavMeshHit hit;
            // no edge nearby: nothing to be done
            if (!NavMesh.FindClosestEdge(f, out hit, NavMesh.AllAreas) || hit.distance > 1.2f) return f;

            // the direction out of the edge is that of its normal
            var n = hit.normal;
            n.y = 0f;
            if (n.sqrMagnitude < 0.01f) return f;     // no horizontal direction to go
            n.Normalize();
            // try both sides of the edge
            foreach (var side in new[] { 1f, -1f })
            {
                NavMeshHit h;
                // Each side is probed 1.2 m from the edge point and snapped within 0.5 m; it is
                // kept only if under 0.6 m in height from f and over 0.9 m from the edge.
                if (!NavMesh.SamplePosition(hit.position + n * (1.2f * side), out h, 0.5f, NavMesh.AllAreas)) continue;
                if (Mathf.Abs(h.position.y - f.y) >= SpotHeight) continue;
                // not right at the edge
                if ((h.position - hit.position).magnitude > 0.9f) return h.position;
            }
            return f;
        }

        /// The NavMesh floor right under p, if there is one.
        static bool OverFloor(Vector3 p, out Vector3 floor)
        {
            floor = p;
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(p, out hit, 2.5f, NavMesh.AllAreas)) return false;   // over a fall or a gutter: there is no floor
            var d = hit.position - p;
            // A floor counts only within 0.75 m sideways, up to 0.5 m above p and 2.5 m below it.
            if (new Vector2(d.x, d.z).magnitude > 0.75f || d.y > 0.5f || d.y < -2.5f) return false;
            floor = hit.position;
            return true;
        }
    }
}
