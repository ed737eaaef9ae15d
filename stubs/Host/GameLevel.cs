// Stand-in for the game's level and run: the vanilla prefabs in Resources (Game.Start), a plain
// level (LevelGenerator), valuables, the directors, the extraction point, the UI and camera shake
// that record what they show, GameManager and SemiFunc.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public class GameManager : MonoBehaviour
{
    /// 0 singleplayer, 1 multiplayer.
    public static int gameMode;
    static GameManager() { Engine.OnReset += () => gameMode = 0; }
    public static bool Multiplayer() => gameMode == 1;
}

public static class SemiFunc
{
    /// Every focus text shown, in order.
    public static readonly List<string> FocusTexts = new List<string>();
    static SemiFunc() { Engine.OnReset += FocusTexts.Clear; }

    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !GameManager.Multiplayer() || info.Sender != null && info.Sender.IsMasterClient;
    public static bool RunIsLevel() => LevelGenerator.Instance && LevelGenerator.Instance.isLevel;
    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.all.Where(p => p).ToList();
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Photon.Realtime.Player player) =>
        PlayerGetList().FirstOrDefault(p => p.photonView.Owner == player);
    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position) =>
        PlayerGetList().Where(p => !p.isDisabled && Vector3.Distance(p.transform.position, position) <= range)
            .OrderBy(p => Vector3.Distance(p.transform.position, position)).FirstOrDefault();
    public static int EnemyGetIndex(Enemy enemy) =>
        EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.FindIndex(p => p && p.Enemy == enemy) : -1;

    /// The game's own spawn placement: a random level point that is not the truck's.
    public static bool EnemySpawn(Enemy enemy)
    {
        var points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints.Where(p => p && !p.Truck).ToList() : new List<LevelPoint>();
        if (points.Count == 0) return false;
        enemy.EnemyTeleported(points[Random.Range(0, points.Count)].transform.position);
        return true;
    }

    /// The velocity change that brings a body toward a point, at most maxSpeed.
    public static Vector3 PhysFollowPosition(Vector3 current, Vector3 target, Vector3 velocity, float maxSpeed) =>
        Vector3.ClampMagnitude((target - current) / Time.fixedDeltaTime, maxSpeed) - velocity;

    /// <summary>
    /// The colours and the time are ignored here, and the message is only recorded and printed; the
    /// game shows the text on screen.
    /// </summary>
    public static void UIFocusText(string message, Color color, Color flashColor, float time = 3f)
    {
        FocusTexts.Add(message);
        System.Console.WriteLine("[Game] focus text: " + message);
    }
}

public class LevelPoint : MonoBehaviour { public bool Truck; }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    /// False in the lobby or the shop: not a level.
    public bool isLevel = true;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;

    private void Awake() => Instance = this;

    /// A plain level: a floor of width x depth from the origin, path points every spacing metres,
    /// the truck point in the corner at the origin, an extraction point and the directors.
    public static LevelGenerator CreatePlain(float width = 40f, float depth = 40f, float spacing = 5f)
    {
        var level = new GameObject("Level").AddComponent<LevelGenerator>();
        level.AddFloor(0f, 0f, width, depth, 0f);
        for (float x = spacing / 2; x < width; x += spacing)
            for (float z = spacing / 2; z < depth; z += spacing)
                level.AddPoint(new Vector3(x, 0f, z), false);
        level.LevelPathTruck = level.AddPoint(new Vector3(1f, 0f, 1f), true);
        var x0 = level.Child("Extraction Point").AddComponent<ExtractionPoint>();
        x0.transform.position = new Vector3(2f, 0f, 2f);
        x0.soundHaulDecrease = Sound.Of("haul decrease"); x0.soundSuckEnd = Sound.Of("suck end"); x0.soundTubeSlam = Sound.Of("tube slam");
        level.Child("Valuable Director").AddComponent<ValuableDirector>();
        level.Child("Enemy Director").AddComponent<EnemyDirector>();
        level.Child("World Space UI").AddComponent<WorldSpaceUIParent>();
        var gd = level.Child("Game Director").AddComponent<GameDirector>();
        gd.CameraShake = gd.gameObject.AddComponent<CameraShake>();
        return level;
    }

    private GameObject Child(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go;
    }

    /// Walkable floor with its collider (1 m thick, top at y).
    public void AddFloor(float x0, float z0, float x1, float z1, float y)
    {
        NavMesh.AddArea(x0, z0, x1, z1, y);
        AddBox("Floor", new Vector3((x0 + x1) / 2, y - 0.5f, (z0 + z1) / 2), new Vector3(Mathf.Abs(x1 - x0), 1f, Mathf.Abs(z1 - z0)));
    }

    /// A wall, a ledge or a block, solid on the Default layer.
    public GameObject AddBox(string name, Vector3 center, Vector3 size)
    {
        var go = Child(name);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    public LevelPoint AddPoint(Vector3 position, bool truck)
    {
        var p = Child(truck ? "Level Point Truck" : "Level Point").AddComponent<LevelPoint>();
        p.transform.position = position;
        p.Truck = truck;
        LevelPathPoints.Add(p);
        return p;
    }

    /// The end of generation: the director draws the level's monsters and the game spawns them.
    public void Generate()
    {
        EnemyDirector.instance.AmountSetup();
        EnemyDirector.instance.SpawnDrawn();
        Generated = true;
    }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new List<ValuableObject>();
    private void Awake() => instance = this;
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal, dollarValueCurrent;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        if (ValuableDirector.instance) ValuableDirector.instance.valuableList.Add(this);
    }
    private void OnDestroy() { if (ValuableDirector.instance) ValuableDirector.instance.valuableList.Remove(this); }

    /// A valuable as the game makes it, a cube of the given size.
    public static ValuableObject Create(string name, float value, Vector3 position, float mass = 1f, float size = 0.3f)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.SetActive(false);
        go.transform.position = position;
        go.transform.localScale = Vector3.one * size;
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>().mass = mass;
        go.AddComponent<BoxCollider>();
        go.AddComponent<MeshFilter>().sharedMesh = Game.Cube;
        go.AddComponent<MeshRenderer>();
        go.AddComponent<PhysGrabObject>();
        var v = go.AddComponent<ValuableObject>();
        v.dollarValueOriginal = v.dollarValueCurrent = value;
        go.SetActive(true);
        return v;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Rigidbody rb;
    public PhotonView photonView;
    public float massOriginal;
    public float overrideIndestructibleTimer, overrideZeroGravityTimer, overrideBreakEffectsTimer;
    public Vector3 midPoint => transform.position;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
        if (rb) massOriginal = rb.mass;
    }
    private void Update()
    {
        overrideIndestructibleTimer -= Time.deltaTime; overrideZeroGravityTimer -= Time.deltaTime; overrideBreakEffectsTimer -= Time.deltaTime;
    }
    public void OverrideIndestructible(float time) => overrideIndestructibleTimer = time;
    public void OverrideZeroGravity(float time) => overrideZeroGravityTimer = time;
    public void OverrideBreakEffects(float time) => overrideBreakEffectsTimer = time;
}

public class ExtractionPoint : MonoBehaviour { public Sound soundHaulDecrease, soundSuckEnd, soundTubeSlam; }

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake;
    private void Awake() => instance = this;
}

public class CameraShake : MonoBehaviour
{
    public int shakes;
    /// <summary>
    /// Shake only counts the call and prints the strength; unlike the game's CameraShake, it moves
    /// no camera. ShakeDistance ignores the distances and the position and passes on only the
    /// strength and time.
    /// </summary>
    public void Shake(float strength, float time) { shakes++; System.Console.WriteLine($"[Game] camera shake {strength}"); }
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) =>
        Shake(strength, time);
}

public class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;
    public List<int> valuesLost = new List<int>();
    private void Awake() => instance = this;
    /// <summary>
    /// The value is only recorded and printed; the game shows the lost value as text in the world
    /// at the position.
    /// </summary>
    public void ValueLostCreate(Vector3 position, int value)
    {
        valuesLost.Add(value);
        System.Console.WriteLine($"[Game] value lost: -${value}");
    }
}

/// The game's start: puts its prefabs into Resources.
public static class Game
{
    internal static Mesh Cube;

    public static void Start()
    {
        Cube = new Mesh { name = "Cube", vertices = new[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f) } };
        Cube.RecalculateBounds();
        Resources.Put("Enemies/Enemy - Valuable Thrower", ValuableThrower());
        Resources.Put("Enemies/Enemy - Hunter", Holder<EnemyHunterAnim>("Enemy - Hunter", a =>
        { a.soundFootstepShort = Sound.Of("hunter footstep"); a.soundSpawn = Sound.Of("hunter spawn"); a.soundReload01 = Sound.Of("hunter reload 1"); a.soundReload02 = Sound.Of("hunter reload 2"); a.soundAimStart = Sound.Of("hunter aim"); }));
        Resources.Put("Enemies/Enemy - Bowtie", Holder<EnemyBowtieAnim>("Enemy - Bowtie", a =>
        { a.footstepSmallSound = Sound.Of("bowtie footstep"); a.despawnSparkSound = Sound.Of("bowtie spark"); }));
        Resources.Put("Enemies/Enemy - Slow Walker", Holder<EnemySlowWalkerAnim>("Enemy - Slow Walker", a =>
        { a.sfxAttackImpact = Sound.Of("slow walker impact"); a.sfxSwingShort = Sound.Of("slow walker swing"); }));
        Resources.Put("Enemies/Enemy - Beamer", Holder<EnemyBeamerAnim>("Enemy - Beamer", a =>
        { a.soundStunIntro = Sound.Of("beamer stun"); a.soundStunOutro = Sound.Of("beamer stun outro"); a.soundMeleeKick = Sound.Of("beamer kick"); }));
        Resources.Put("Enemies/Enemy - Bang", Holder<EnemyBangAnim>("Enemy - Bang", a =>
        { a.soundImpactMedium = Sound.Of("bang impact"); a.soundDeathSFX = Sound.Of("bang death"); }));
        var vase = Asset("Valuable Manor Vase");
        var mr = Part(vase.transform, "Mesh").AddComponent<MeshRenderer>();
        mr.sharedMaterial = new Material(Shader.Find("Standard")) { name = "Manor Vase" };
        Resources.Put("Valuables/03 Medium/Valuable Manor Vase", vase);
    }

    private static GameObject Asset(string name) => new GameObject(name) { asset = true };

    private static GameObject Part(Transform parent, string name, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        return go;
    }

    private static GameObject Holder<T>(string name, System.Action<T> fill) where T : Component
    {
        var root = Asset(name);
        fill(Part(Part(root.transform, "Enable").transform, "Visuals").AddComponent<T>());
        return root;
    }

    private static GameObject ValuableThrower()
    {
        var root = Asset("Enemy - Valuable Thrower");
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Rugrat";
        var enable = Part(root.transform, "Enable");
        enable.SetActive(false);
        int enemyLayer = LayerMask.NameToLayer("Enemy");

        var controller = Part(enable.transform, "Controller", enemyLayer);
        var enemy = controller.AddComponent<Enemy>();
        controller.AddComponent<EnemyValuableThrower>();
        var health = controller.AddComponent<EnemyHealth>();
        controller.AddComponent<EnemyStateSpawn>();
        var stunned = controller.AddComponent<EnemyStateStunned>();
        var agent = controller.AddComponent<NavMeshAgent>();
        var navAgent = controller.AddComponent<EnemyNavMeshAgent>();
        controller.AddComponent<PhotonView>();

        var body = Part(enable.transform, "Rigidbody", enemyLayer);
        body.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        var rb = body.AddComponent<Rigidbody>();
        rb.mass = 5f;
        var erb = body.AddComponent<EnemyRigidbody>();
        var pgo = body.AddComponent<PhysGrabObject>();
        body.AddComponent<PhotonView>();
        Part(body.transform, "Collider", enemyLayer).AddComponent<CapsuleCollider>();

        var visuals = Part(enable.transform, "Visuals");
        visuals.AddComponent<EnemyValuableThrowerAnim>();
        visuals.AddComponent<Animator>();
        Part(visuals.transform, "Vision Transform").transform.localPosition = new Vector3(0f, 0.8f, 0f);
        var mesh = Part(visuals.transform, "Mesh");
        mesh.AddComponent<MeshFilter>().sharedMesh = Cube;
        mesh.AddComponent<MeshRenderer>();

        var particles = Part(root.transform, "Particles");
        foreach (var n in new[] { "Sparks", "Smoke" })
        {
            var ps = Part(particles.transform, n);
            ps.AddComponent<ParticleSystem>();
            ps.AddComponent<ParticleSystemRenderer>();
        }
        Part(root.transform, "Plane");

        parent.EnableObject = enable; parent.Enemy = enemy;
        enemy.EnemyParent = parent; enemy.NavMeshAgent = navAgent; enemy.Rigidbody = erb; enemy.Health = health; enemy.StateStunned = stunned;
        enemy.HasRigidbody = enemy.HasHealth = enemy.HasStateStunned = true;
        navAgent.Agent = agent; navAgent.enemy = enemy;
        erb.rb = rb; erb.physGrabObject = pgo; erb.enemy = enemy;
        pgo.rb = rb; pgo.photonView = body.GetComponent<PhotonView>();
        health.enemy = enemy;
        return root;
    }
}
