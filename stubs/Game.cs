// Stand-in for the host game's own types that the plug-in uses (enemies, players, level, sound,
// camera shake), with the plain behaviour the plug-in relies on.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public class PrefabRef { public string PrefabName; public GameObject Prefab; }
public class RarityPreset : ScriptableObject { public float chance; }
public class GrabForce : ScriptableObject { public float amount = 1f; }

public class EnemySetup : ScriptableObject
{
    public enum Status { Enabled, Disabled }
    public Status status;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax;
    public RarityPreset rarityPreset;
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName = "";
    public Difficulty difficulty;
    public float SpawnedTimeMin, SpawnedTimeMax, DespawnedTimeMin, DespawnedTimeMax;
    public Enemy Enemy;
    public GameObject EnableObject;
    public bool Spawned;

    public void Spawn()
    {
        Spawned = true;
        EnableObject.SetActive(true);
        var ess = Enemy.GetComponent<EnemyStateSpawn>();
        if (ess) ess.OnSpawn.Invoke();
    }

    // After a death the enemy leaves its orb, sized by its tier, at its custom spot or where it is.
    public void Despawn()
    {
        if (Enemy.HasHealth && Enemy.Health.dead)
        {
            string size = new[] { "Small", "Medium", "Big" }[(int)difficulty];
            Vector3 at = Enemy.CustomValuableSpawnTransform ? Enemy.CustomValuableSpawnTransform.position : Enemy.transform.position;
            new GameObject("Enemy Orb " + size).transform.position = at;
            Debug.Log($"{enemyName} died: {size} orb dropped at {at}");
        }
        Spawned = false;
        EnableObject.SetActive(false);
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyType Type;
    public EnemyParent EnemyParent;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyHealth Health;
    public EnemyRigidbody Rigidbody;
    public Transform CenterTransform, CustomValuableSpawnTransform;
    public bool HasHealth => Health;
    public bool HasRigidbody => Rigidbody;

    public void EnemyTeleported(Vector3 position)
    {
        NavMeshAgent.Warp(position, false);
        if (!HasRigidbody) return;
        Rigidbody.transform.position = Rigidbody.followTarget.position;
        Rigidbody.rb.linearVelocity = Vector3.zero;
    }
}

// Walks its object along the NavMesh towards the destination at its speed.
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 2f;
    Vector3[] corners;
    int next;
    float stopUntil, overrideUntil, overrideSpeed;

    public void SetDestination(Vector3 p)
    {
        var path = new NavMeshPath();
        corners = NavMesh.CalculatePath(transform.position, p, NavMesh.AllAreas, path) ? path.corners : null;
        next = 1;
    }
    public void Stop(float time) { stopUntil = Time.time + time; corners = null; }
    public void Warp(Vector3 position, bool keepPath) { transform.position = position; corners = null; }
    /// <summary>
    /// Only the speed is used here, and only for the given time; the acceleration argument is
    /// ignored, while the game's agent applies both.
    /// </summary>
    public void OverrideAgent(float speed, float acceleration, float time) { overrideSpeed = speed; overrideUntil = Time.time + time; }

    void Update()
    {
        if (corners == null || Time.time < stopUntil) return;
        float step = (Time.time < overrideUntil ? overrideSpeed : DefaultSpeed) * Time.deltaTime;
        while (step > 0f && next < corners.Length)
        {
            float d = Vector3.Distance(transform.position, corners[next]);
            transform.position = Vector3.MoveTowards(transform.position, corners[next], step);
            step -= d;
            if (step >= 0f) next++;
        }
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent;
    public bool dead, objectHurtStun = true;
    public Transform meshParent;
    public UnityEvent onHurt = new UnityEvent(), onDeath = new UnityEvent();
    void Awake() => healthCurrent = health;
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead) return;
        healthCurrent -= damage;
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        healthCurrent = 0; dead = true;
        onDeath.Invoke();
    }
}

public class EnemyStateSpawn : MonoBehaviour { public UnityEvent OnSpawn = new UnityEvent(); }

// The enemy's physical body: it follows its follow target unless a player grabs it; a grab is
// released after grabTimeMax seconds when that is set.
public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public Transform followTarget;
    public bool gravity = true, grabStun = true;
    public GrabForce grabForceNeeded;
    public float grabTimeNeeded = 0.5f, grabTimeMax;
    public float positionSpeedIdle = 1f, positionSpeedChase = 1f, distanceWarpIdle = 5f, distanceWarpChase = 5f, rotationSpeedIdle = 1f, rotationSpeedChase = 1f;
    float grabbedFor;

    void Awake() { if (rb) rb.useGravity = gravity; }

    void FixedUpdate()
    {
        if (!rb || !followTarget) return;
        if (physGrabObject && physGrabObject.playerGrabbing.Count > 0)
        {
            grabbedFor += Time.fixedDeltaTime;
            if (grabTimeMax > 0f && grabbedFor >= grabTimeMax)
                foreach (var g in physGrabObject.playerGrabbing.ToArray()) g.ReleaseObject();
            return;
        }
        grabbedFor = 0f;
        Vector3 to = followTarget.position - rb.transform.position;
        if (to.magnitude > distanceWarpIdle) { rb.transform.position = followTarget.position; rb.linearVelocity = Vector3.zero; }
        else if (to.magnitude > 0.02f) rb.linearVelocity = to * positionSpeedIdle;
        rb.transform.rotation = Quaternion.Slerp(rb.transform.rotation, followTarget.rotation, rotationSpeedIdle * 10f * Time.fixedDeltaTime);
    }
}

public class PhysGrabObject : MonoBehaviour { public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>(); }

// A player's grab beam.
public class PhysGrabber : MonoBehaviour
{
    public PhysGrabObject grabbed;
    public void Grab(PhysGrabObject o) { ReleaseObject(); grabbed = o; o.playerGrabbing.Add(this); }
    public void ReleaseObject() { if (grabbed) grabbed.playerGrabbing.Remove(this); grabbed = null; }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    void Awake() => Instance = this;
}

public class LevelPoint : MonoBehaviour { public bool Truck; }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public bool levelIsLevel = true; // false in the shop, lobby or menu
    void Awake() => instance = this;
}

public class RoomVolumeCheck : MonoBehaviour { public bool inTruck; }

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> list = new List<PlayerAvatar>();
    public bool isLocal = true, isDisabled;
    public string playerName = "Player";
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerHealth playerHealth;
    void Awake() { list.Add(this); if (isLocal) instance = this; }
    void OnDestroy() => list.Remove(this);
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    /// <summary>
    /// Health drops at once on this object, and savingGrace and enemyIndex are ignored. In the
    /// game, the hit is sent on to the client that owns the player.
    /// </summary>
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        health = System.Math.Max(0, health - damage);
        Debug.Log($"{GetComponent<PlayerAvatar>().playerName} took {damage} damage ({health} HP left)");
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float speedMultiplier = 1f;
    float until;
    void Awake() => instance = this;
    public void OverrideSpeed(float multiplier, float time, float transition) { speedMultiplier = multiplier; until = Time.time + time; }
    void Update() { if (Time.time >= until) speedMultiplier = 1f; }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public UnityEngine.Audio.AudioMixerGroup SoundMasterGroup;
    void Awake() => instance = this;
}

public class CameraShake : MonoBehaviour
{
    public static CameraShake instance;
    public float strength;
    void Awake() => instance = this;
    // Shakes fully within distanceMin of the camera, fading out to nothing at distanceMax.
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
        float d = Vector3.Distance(transform.position, position);
        // Only the strongest value is kept, it never decays, time is ignored and no camera moves
        // here. The game's CameraShake shakes the view for that time.
        this.strength = Mathf.Max(this.strength, strength * (1f - Mathf.Clamp01((d - distanceMin) / (distanceMax - distanceMin))));
    }
}

// A game sound: its clips, volume and pitch; played once at a point, or looped on its source.
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 1f, Pitch = 1f, PitchRandom;
    public AudioSource Source;

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float pitchMultiplier = 1f)
    {
        if (Sounds.Length == 0) return null;
        var clip = Sounds[Random.Range(0, Sounds.Length)];
        var go = new GameObject("Sound " + clip.name);
        go.transform.position = position;
        var s = go.AddComponent<AudioSource>();
        s.clip = clip; s.volume = Volume * volumeMultiplier;
        s.pitch = (Pitch + Random.Range(-PitchRandom, PitchRandom)) * pitchMultiplier;
        s.Play();
        Object.Destroy(go, Mathf.Max(clip.length, 0.1f));
        return s;
    }

    // Fades the loop in or out over the given seconds.
    public void PlayLoop(bool playing, float fadeIn, float fadeOut, float volumeMultiplier, float pitchMultiplier)
    {
        if (!Source || Sounds.Length == 0) return;
        if (playing && !Source.isPlaying) { Source.clip = Sounds[0]; Source.Play(); }
        float target = playing ? Volume * volumeMultiplier : 0f;
        Source.volume = Mathf.MoveTowards(Source.volume, target, Time.deltaTime / Mathf.Max(playing ? fadeIn : fadeOut, 0.01f));
        Source.pitch = Pitch * pitchMultiplier;
        if (!playing && Source.volume <= 0f && Source.isPlaying) Source.Stop();
    }
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levelIsLevel;
    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.list.Where(p => p).ToList();
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "Enemy");
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !PhotonNetwork.InRoom || info.Sender != null && info.Sender.IsMasterClient;

    // The game's own placement: a random level point outside the truck.
    public static bool EnemySpawn(Enemy enemy)
    {
        var points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints.Where(p => p && !p.Truck).ToList() : new List<LevelPoint>();
        if (points.Count == 0) return false;
        enemy.EnemyTeleported(points[Random.Range(0, points.Count)].transform.position);
        return true;
    }
}
