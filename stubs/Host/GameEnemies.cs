// Stand-in for the game's enemy classes: EnemyParent (spawn, despawn, respawn), Enemy,
// EnemyNavMeshAgent (straight-line walking on the navmesh floor), EnemyRigidbody (follows the
// controller), EnemyHealth (hurt, death and the orb), the stun and spawn states, the monster
// draw (EnemyDirector.AmountSetup) and the vanilla enemies' animation holders with their sounds.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Pitch = 1f;
    /// What played: clip, position, volume and pitch.
    public static readonly List<(string clip, Vector3 position, float volume, float pitch)> Played = new List<(string, Vector3, float, float)>();
    static Sound() { Engine.OnReset += Played.Clear; }

    /// <summary>
    /// Play only records the first clip's name, the position, the volume multiplier and the pitch
    /// in Played, with an empty name when there is no clip; unlike the game's Sound, which plays
    /// the clip at the position, this stub makes no sound.
    /// </summary>
    public void Play(Vector3 position, float volumeMultiplier = 1f) =>
        Played.Add((Sounds.Length > 0 && Sounds[0] ? Sounds[0].name : "", position, volumeMultiplier, Pitch));

    internal static Sound Of(string clip) => new Sound { Sounds = new[] { new AudioClip { name = clip } } };
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public string enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin, SpawnedTimeMax, DespawnedTimeMin, DespawnedTimeMax;
    public GameObject EnableObject;
    public Enemy Enemy;
    public bool Spawned;
    private float despawnedTimer;

    public void Spawn()
    {
        Spawned = true;
        if (Enemy.HasHealth) { Enemy.Health.healthCurrent = Enemy.Health.health; Enemy.Health.dead = false; }
        EnableObject.SetActive(true);
        Enemy.GetComponent<EnemyStateSpawn>().OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Spawned = false;
        despawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        EnableObject.SetActive(false);
    }

    private void Update()
    {
        if (!Spawned && despawnedTimer > 0f && (despawnedTimer -= Time.deltaTime) <= 0f) Spawn();
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyHealth Health;
    public EnemyStateStunned StateStunned;
    public bool HasRigidbody, HasHealth, HasStateStunned;
    public Transform CenterTransform;
    public Transform CustomValuableSpawnTransform;
    public EnemyType Type;

    public bool IsStunned() => HasStateStunned && StateStunned && StateStunned.stunTimer > 0f;

    public void EnemyTeleported(Vector3 position)
    {
        transform.position = position;
        NavMeshAgent.Warp(position);
        if (HasRigidbody) Rigidbody.Follow();
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public void Set(float time) => stunTimer = time;
    private void Update() { if (stunTimer > 0f) stunTimer -= Time.deltaTime; }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public Enemy enemy;
    public Vector3 AgentVelocity;
    private Vector3 destination;
    private bool hasDestination;
    private float stopTimer, overrideTimer, overrideSpeed;

    /// Snaps the point to the floor and walks there in a straight line.
    public void SetDestination(Vector3 point)
    {
        if (NavMesh.SamplePosition(point, out var hit, 100f, NavMesh.AllAreas)) { destination = hit.position; hasDestination = true; }
    }
    public Vector3 GetDestination() => hasDestination ? destination : transform.position;
    public void OverrideAgent(float speed, float acceleration, float time) { overrideSpeed = speed; overrideTimer = time; }
    public void Stop(float time) { stopTimer = time; AgentVelocity = Vector3.zero; }
    public void Warp(Vector3 position) { hasDestination = false; AgentVelocity = Vector3.zero; }

    private void Update()
    {
        float dt = Time.deltaTime;
        overrideTimer -= dt;
        stopTimer -= dt;
        AgentVelocity = Vector3.zero;
        if (stopTimer > 0f || enemy.IsStunned() || !hasDestination || dt <= 0f) return;
        float speed = overrideTimer > 0f ? overrideSpeed : Agent.speed;
        var to = destination - transform.position;
        var step = to.magnitude <= speed * dt ? to : to.normalized * (speed * dt);
        // A wall in the way stops him: the path does not go through it.
        var knee = transform.position + Vector3.up * 0.5f;
        if (Physics.Linecast(knee, knee + step + step.normalized * 0.4f, LayerMask.GetMask("Default"))) return;
        transform.position += step;
        AgentVelocity = step / dt;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public Enemy enemy;
    public bool grabStun = true;
    public float positionSpeedIdle, positionSpeedChase, distanceWarpIdle, distanceWarpChase, rotationSpeedIdle, rotationSpeedChase;
    /// Height of the body above the controller, which walks on the floor.
    public float height = 0.5f;

    internal void Follow()
    {
        transform.position = enemy.transform.position + Vector3.up * height;
        transform.rotation = enemy.transform.rotation;
    }
    private void FixedUpdate() => Follow();
    private void Update() => Follow();
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent;
    public bool dead, objectHurtStun = true, spawnValuable = true;
    public Transform meshParent;
    public UnityEvent onHurt = new UnityEvent(), onDeath = new UnityEvent();
    /// The player whose object hurt the enemy last.
    public PlayerAvatar onObjectHurtPlayer;
    public Enemy enemy;
    /// The orb the last death left.
    public ValuableObject orb;

    private void Awake() => healthCurrent = health;

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead || damage <= 0) return;
        healthCurrent -= damage;
        onHurt.Invoke();
        if (healthCurrent <= 0) Death();
    }

    private void Death()
    {
        healthCurrent = 0;
        dead = true;
        onDeath.Invoke();
        if (!spawnValuable) return;
        var at = enemy.CustomValuableSpawnTransform ? enemy.CustomValuableSpawnTransform.position
            : enemy.HasRigidbody ? enemy.Rigidbody.transform.position : enemy.transform.position;
        var size = new[] { "Small", "Medium", "Big" }[(int)enemy.EnemyParent.difficulty];
        orb = ValuableObject.Create("Enemy Valuable - " + size, 1000 * ((int)enemy.EnemyParent.difficulty + 1), at);
    }
}

public class EnemyValuableThrower : MonoBehaviour { }
public class EnemyValuableThrowerAnim : MonoBehaviour { }
public class EnemyHunterAnim : MonoBehaviour { public Sound soundFootstepShort, soundSpawn, soundReload01, soundReload02, soundAimStart; }
public class EnemyBowtieAnim : MonoBehaviour { public Sound footstepSmallSound, despawnSparkSound; }
public class EnemySlowWalkerAnim : MonoBehaviour { public Sound sfxAttackImpact, sfxSwingShort; }
public class EnemyBeamerAnim : MonoBehaviour { public Sound soundStunIntro, soundStunOutro, soundMeleeKick; }
public class EnemyBangAnim : MonoBehaviour { public Sound soundImpactMedium, soundDeathSFX; }

public class RarityPreset : ScriptableObject { public float chance; }

public class PrefabRef
{
    public string PrefabName;
    public GameObject Prefab;
}

public class EnemySetup : ScriptableObject
{
    public enum Status { Draft, Published }
    public Status status;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax;
    public RarityPreset rarityPreset;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    /// How many monsters of each tier the level draws.
    public int amountTier1, amountTier2 = 1, amountTier3;
    /// The level's draw.
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake()
    {
        instance = this;
        foreach (var s in REPOLib.Modules.Enemies.Registered) Add(s);
    }

    internal void Add(EnemySetup s)
    {
        var list = new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 }[(int)REPOLib.Modules.Enemies.TierOf(s)];
        if (!list.Contains(s)) list.Add(s);
    }

    /// The level's weighted draw: each pick is a setup of its tier's list, by rarity chance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        Draw(enemiesDifficulty1, amountTier1);
        Draw(enemiesDifficulty2, amountTier2);
        Draw(enemiesDifficulty3, amountTier3);
    }

    private void Draw(List<EnemySetup> list, int amount)
    {
        for (int i = 0; i < amount && list.Count > 0; i++)
        {
            float total = list.Sum(s => s.rarityPreset ? s.rarityPreset.chance : 0f), roll = Random.Range(0f, total);
            foreach (var s in list)
            {
                roll -= s.rarityPreset ? s.rarityPreset.chance : 0f;
                if (roll < 0f) { enemyList.Add(s); break; }
            }
        }
    }

    /// The game spawns what it drew, each at a level point.
    public void SpawnDrawn()
    {
        var points = LevelGenerator.Instance.LevelPathPoints.Where(p => !p.Truck).ToList();
        foreach (var setup in enemyList)
            foreach (var r in setup.spawnObjects)
            {
                var at = points[Random.Range(0, points.Count)].transform.position;
                var parent = Object.Instantiate(r.Prefab, at, Quaternion.identity).GetComponent<EnemyParent>();
                enemiesSpawned.Add(parent);
                parent.Spawn();
            }
    }
}
