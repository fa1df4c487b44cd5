// Stand-in for the game's enemy classes (global namespace): the enemy's parts, its spawn and despawn cycle,
// its health, stun, navigation and body, the enemy director's draw, and the vanilla enemies' sound holders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Localization;

public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public LocalizedString enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin = 60f, SpawnedTimeMax = 120f, DespawnedTimeMin = 30f, DespawnedTimeMax = 60f;
    public bool Spawned, firstSpawnPointUsed;
    public LevelPoint firstSpawnPoint;
    public GameObject EnableObject;
    internal float spawnedTimer, despawnedTimer;

    Enemy Enemy => EnableObject ? EnableObject.GetComponentInChildren<Enemy>(true) : null;

    void Update()
    {
        if (Spawned) { if ((spawnedTimer -= Time.deltaTime) <= 0f) Despawn(); }
        else if (despawnedTimer > 0f && (despawnedTimer -= Time.deltaTime) <= 0f) Spawn();
    }

    public void Spawn()
    {
        Spawned = true;
        spawnedTimer = UnityEngine.Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        EnableObject.SetActive(true);
        var e = Enemy;
        if (e.HasHealth) e.Health.Revive();
        e.GetComponent<EnemyStateSpawn>()?.OnSpawn.Invoke();
    }

    public void Despawn()
    {
        var e = Enemy;
        if (e && e.HasHealth && e.Health.dead && e.Health.spawnValuable)
        {
            var at = e.CustomValuableSpawnTransform ? e.CustomValuableSpawnTransform.position
                : e.HasRigidbody ? e.Rigidbody.transform.position : e.transform.position;
            var orb = new GameObject("Enemy Valuable");
            orb.transform.position = at;
            if (Game.LevelRoot) orb.transform.SetParent(Game.LevelRoot.transform, true);
            Console.WriteLine($"[Game] {enemyName} dropped its orb at {at}");
        }
        EnableObject.SetActive(false);
        Spawned = false;
        despawnedTimer = UnityEngine.Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        Console.WriteLine($"[Game] {enemyName} despawned");
    }

    public void DespawnedTimerSet(float time, bool min) => despawnedTimer = time;
}

public class Enemy : MonoBehaviour
{
    public EnemyType Type;
    public Transform CenterTransform, CustomValuableSpawnTransform;
    public EnemyParent EnemyParent;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyHealth Health;
    public EnemyRigidbody Rigidbody;
    public EnemyStateStunned StateStunned;
    public bool HasHealth => Health;
    public bool HasRigidbody => Rigidbody;
    public bool HasStateStunned => StateStunned;

    void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>(true);
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        Health = GetComponent<EnemyHealth>();
        StateStunned = GetComponent<EnemyStateStunned>();
        Rigidbody = transform.parent.GetComponentInChildren<EnemyRigidbody>(true);
    }

    public bool IsStunned() => StateStunned && StateStunned.stunTimer > 0f;

    public void EnemyTeleported(Vector3 position)
    {
        transform.position = position;
        if (NavMeshAgent) NavMeshAgent.Warp();
        if (Rigidbody) Rigidbody.Follow(true);
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent;
    public bool objectHurtStun = true, spawnValuable, dead;
    public Transform meshParent;
    public PlayerAvatar onObjectHurtPlayer;
    public UnityEvent onHurt = new(), onDeath = new();

    void Awake() => healthCurrent = health;
    internal void Revive() { healthCurrent = health; dead = false; }

    // A player hits the enemy with an object.
    public void HurtByObject(int damage, PlayerAvatar by)
    {
        if (dead) return;
        onObjectHurtPlayer = by;
        healthCurrent -= damage;
        onHurt.Invoke();
        if (healthCurrent <= 0) { dead = true; onDeath.Invoke(); }
    }
}

public class EnemyStateSpawn : MonoBehaviour { public UnityEvent OnSpawn = new(); }

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public void Set(float time) => stunTimer = time;
    void Update() { if (stunTimer > 0f) stunTimer -= Time.deltaTime; }
}

// Walks the controller straight toward its destination, on the floor.
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 1f;
    public Vector3 AgentVelocity;
    Vector3 destination;
    bool hasDestination;
    float overrideSpeed, overrideTimer, stopTimer;

    public void SetDestination(Vector3 p) { destination = p; hasDestination = true; }
    /// <summary>
    /// In this stub the acceleration argument is ignored, and only the speed takes effect while the
    /// time runs; the game's agent override also changes the agent's acceleration.
    /// </summary>
    public void OverrideAgent(float speed, float acceleration, float time) { overrideSpeed = speed; overrideTimer = time; }
    public void Stop(float time) => stopTimer = time;
    internal void Warp() { hasDestination = false; AgentVelocity = Vector3.zero; }

    void Update()
    {
        float dt = Time.deltaTime;
        AgentVelocity = Vector3.zero;
        overrideTimer -= dt;
        if (stopTimer > 0f) { stopTimer -= dt; return; }
        if (!hasDestination) return;
        var from = transform.position;
        var flat = new Vector3(destination.x, from.y, destination.z);
        var to = Vector3.MoveTowards(from, flat, (overrideTimer > 0f ? overrideSpeed : DefaultSpeed) * dt);
        if (to == flat) hasDestination = false;
        // it walks on the floor under it
        if (NavMesh.SamplePosition(to, out var hit, 1f, NavMesh.AllAreas)) to.y = hit.position.y;
        AgentVelocity = (to - from) / dt;
        transform.position = to;
    }
}

// The enemy's body: it follows the controller's position (half a metre up) and rotation.
public class EnemyRigidbody : MonoBehaviour
{
    public const float Height = 0.5f;
    public bool grabStun = true;
    public float positionSpeedIdle, positionSpeedChase, distanceWarpIdle, distanceWarpChase, rotationSpeedIdle, rotationSpeedChase;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    Enemy enemy;

    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        physGrabObject = GetComponent<PhysGrabObject>();
        enemy = transform.parent.GetComponentInChildren<Enemy>(true);
        rb.useGravity = false;
    }

    /// <summary>
    /// This stub leaves the body empty, so the body keeps following the controller at the same
    /// rate; in the game, the call changes how the body follows its position for the given time.
    /// </summary>
    public void OverrideFollowPosition(float time, float speed) { }

    void FixedUpdate() => Follow(false);

    internal void Follow(bool warp)
    {
        var target = enemy.transform.position + Vector3.up * Height;
        if (warp) { transform.position = target; rb.linearVelocity = Vector3.zero; }
        else rb.linearVelocity = (target - transform.position) / Time.fixedDeltaTime;
        transform.rotation = enemy.transform.rotation;
    }
}

public class EnemySetup : ScriptableObject
{
    public enum Status { Locked, Unlocked }
    public Status status;
    public List<PrefabRef> spawnObjects = new();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax;
    public RarityPreset rarityPreset;
}

public class RarityPreset : ScriptableObject { public float chance = 100f; }

public class PrefabRef
{
    public string PrefabName, ResourcePath;
    public GameObject Prefab;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new(), enemiesDifficulty2 = new(), enemiesDifficulty3 = new();
    public List<EnemySetup> enemyList = new();

    void Awake() => instance = this;

    internal List<EnemySetup> ListOf(EnemyParent.Difficulty d) =>
        d == EnemyParent.Difficulty.Difficulty1 ? enemiesDifficulty1 : d == EnemyParent.Difficulty.Difficulty2 ? enemiesDifficulty2 : enemiesDifficulty3;

    // The level's monster draw: one of each difficulty, weighted by the rarity chance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        foreach (var list in new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 })
        {
            float total = list.Sum(s => s.rarityPreset ? s.rarityPreset.chance : 0f), roll = UnityEngine.Random.Range(0f, total);
            foreach (var s in list)
            {
                roll -= s.rarityPreset ? s.rarityPreset.chance : 0f;
                if (roll < 0f) { enemyList.Add(s); break; }
            }
        }
    }
}

public class EnemyValuableThrower : MonoBehaviour { }
public class EnemyValuableThrowerAnim : MonoBehaviour { public Sound pickupIntroSound; }
public class EnemyHunterAnim : MonoBehaviour { public Sound soundFootstepShort, soundReload01; }
public class EnemySlowWalkerAnim : MonoBehaviour { public Sound sfxAttackImpact, sfxSwingShort; }
public class EnemyBeamerAnim : MonoBehaviour { public Sound soundStunIntro, soundStunOutro; }
public class EnemyBangAnim : MonoBehaviour { public Sound soundImpactLight, soundDeathSFX; }
public class EnemyBowtieAnim : MonoBehaviour { public Sound despawnSparkSound; }
