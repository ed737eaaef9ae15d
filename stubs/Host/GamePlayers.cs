// Stand-in for the game's players: PlayerAvatar with its health, tumble, vision target, camera and
// controller, and the grab beam (PhysGrabber), which pulls a held object toward a point in front of
// its holder each fixed step. Grab, Release and Shake play the player's part.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> all = new List<PlayerAvatar>();
    static PlayerAvatar() { Engine.OnReset += all.Clear; }

    public bool isLocal, isDisabled, deadSet, isCrouching;
    public string playerName;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerVisionTarget PlayerVisionTarget;
    public PhysGrabber physGrabber;
    public Camera localCamera;
    public Vector3 clientCameraPosition;
    /// The pushes received.
    public List<Vector3> impulses = new List<Vector3>();

    private void Awake() => all.Add(this);
    private void OnDestroy() => all.Remove(this);

    public void ForceImpulse(Vector3 force)
    {
        impulses.Add(force);
        transform.position += new Vector3(force.x, 0f, force.z) * 0.1f;
    }

    /// A player standing at the position; the local one has the controller and the main camera.
    public static PlayerAvatar Create(string name, Vector3 position, bool local = true, Player owner = null)
    {
        var go = new GameObject("Player - " + name) { layer = LayerMask.NameToLayer("Player") };
        go.SetActive(false);
        go.transform.position = position;
        var col = go.AddComponent<CapsuleCollider>();
        col.center = new Vector3(0f, 0.9f, 0f); col.height = 1.8f; col.radius = 0.3f;
        var p = go.AddComponent<PlayerAvatar>();
        p.playerName = name;
        p.isLocal = local;
        p.photonView = go.AddComponent<PhotonView>();
        p.photonView.Owner = owner ?? (local ? PhotonNetwork.LocalPlayer : new Player(all.Count + 2, name));
        p.playerHealth = go.AddComponent<PlayerHealth>();
        p.physGrabber = go.AddComponent<PhysGrabber>();
        p.physGrabber.playerAvatar = p;
        p.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
        var vision = new GameObject("Vision Target").transform;
        vision.SetParent(go.transform, false);
        vision.localPosition = new Vector3(0f, 1.5f, 0f);
        p.PlayerVisionTarget.VisionTransform = vision;
        var tumble = new GameObject("Tumble");
        tumble.transform.SetParent(go.transform, false);
        p.tumble = tumble.AddComponent<PlayerTumble>();
        if (local)
        {
            instance = p;
            PhysGrabber.instance = p.physGrabber;
            PlayerController.instance = go.AddComponent<PlayerController>();
            var cam = new GameObject("Camera");
            cam.transform.SetParent(go.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            p.localCamera = cam.AddComponent<Camera>();
        }
        go.SetActive(true);
        return p;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1) => health -= damage;
}

public class PlayerTumble : MonoBehaviour { public bool isTumbling; }
public class PlayerVisionTarget : MonoBehaviour { public Transform VisionTransform; }

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float speedMultiplier = 1f, overrideSpeedTimer;

    public void OverrideSpeed(float multiplier, float time) { speedMultiplier = multiplier; overrideSpeedTimer = time; }
    private void Update()
    {
        if (overrideSpeedTimer > 0f && (overrideSpeedTimer -= Time.deltaTime) <= 0f) speedMultiplier = 1f;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float holdDistance = 1f;
    private readonly Dictionary<int, float> releasedUntil = new Dictionary<int, float>();
    private float shake, shakeSign = 1f;

    /// The point in front of the holder that the beam pulls toward.
    public Vector3 HoldPoint => playerAvatar.transform.position + Vector3.up + Vector3.ProjectOnPlane(playerAvatar.transform.forward, Vector3.up).normalized * holdDistance;

    public bool Grab(PhysGrabObject p)
    {
        if (!p || releasedUntil.TryGetValue(p.photonView.ViewID, out float until) && Time.time < until) return false;
        Release();
        grabbed = true;
        grabbedPhysGrabObject = p;
        p.playerGrabbing.Add(this);
        return true;
    }

    /// Lets go; the object comes to rest.
    public void Release()
    {
        var p = grabbedPhysGrabObject;
        grabbed = false;
        grabbedPhysGrabObject = null;
        shake = 0f;
        if (!p) return;
        p.playerGrabbing.Remove(this);
        if (p.rb) p.rb.linearVelocity = Vector3.zero;
    }

    /// Shakes the held object from side to side at this speed (0 stops).
    public void Shake(float speed) => shake = speed;

    public void ReleaseObject(int viewID, float disableTimer = 0.1f)
    {
        releasedUntil[viewID] = Time.time + disableTimer;
        if (grabbed && grabbedPhysGrabObject && grabbedPhysGrabObject.photonView.ViewID == viewID) Release();
    }
    public void OverrideGrabRelease(int viewID, float time) => ReleaseObject(viewID, time);

    private void FixedUpdate()
    {
        if (!grabbed) return;
        var p = grabbedPhysGrabObject;
        if (!p || !p.gameObject.activeInHierarchy) { Release(); return; }
        if (!p.rb) return;
        var want = Vector3.ClampMagnitude((HoldPoint - p.midPoint) * 10f, 10f);
        p.rb.linearVelocity = Vector3.Lerp(p.rb.linearVelocity, want, 0.5f);
        if (shake > 0f)
        {
            shakeSign = -shakeSign;
            p.rb.linearVelocity += playerAvatar.transform.right * (shake * shakeSign);
        }
    }
}
