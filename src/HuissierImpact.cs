using UnityEngine;

namespace Huissier;

// Sits on the enemy's 'Rigidbody' root, beside EnemyRigidbody, which owns the collider.
public class HuissierImpact : MonoBehaviour
{
    internal HuissierAI ai = null!;

    private void OnCollisionEnter(Collision c)
    {
        // Only the master or singleplayer decides stuns; ai stays null until assigned.
        if (!ai || !SemiFunc.IsMasterClientOrSingleplayer()) return;

        var rb = c.rigidbody;
        if (rb == null || rb.isKinematic) return;
        var pgo = rb.GetComponent<PhysGrabObject>();
        if (pgo == null || rb.GetComponent<PlayerAvatar>()) return;   // tumbling players are not "furnishings"

        float speed = c.relativeVelocity.magnitude;
        // Both the mass and the impact speed thresholds must be met.
        if (rb.mass >= Plugin.CfgStunMass.Value && speed >= Plugin.CfgStunSpeed.Value)
            ai.HeavyHit(pgo, speed);
    }
}
