/*
 * Drives a networked enemy that hides, stalks players and releases a travelling band of rats along
 * the navmesh. Only the master runs MasterLogic, which picks states, plans each wave path and
 * applies damage. State changes go to other peers through RatKingStateRPC, and sounds go through
 * RatKingEventRPC. The wave path goes out as a flat float array to RatWaveRPC. Each peer then
 * animates its own rat pool in WaveTick from its local copy of the path and its own clock, and
 * tests its own local player for the slow. Instances register in the static All list, and
 * DebugBring talks to OnSpawn through the static SkipTeleportUntil timestamp.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace RoiDesRats
{
    // The Rat King (lurker variant).
    //
    // It lives hidden under the floor and inside the walls. While lurking it follows the nearest
    // player from a distance and gives its position away with squeaks and scratches. When a player
    // is close enough and away from the truck, it squeals a warning, then sends a WAVE of rats
    // along the navmesh towards that player, starting from the wall nearest to it. Inside the wave
    // players take damage (capped per wave) and are slowed. The wave runs for CfgWaveLength metres
    // at most; once it has passed, the King stays exposed (full-size capsule, model shown) for
    // CfgExposed seconds, then goes back to lurking.
    //
    // Network state machine (master only): Spawn -> Lurk -> Warn -> Wave -> Exposed -> Lurk
    //   Lurk : walks hidden towards the nearest player, stops when close, roams otherwise.
    //   Warn : squeals (heard by everybody). After CfgWarn -> Wave, or back to Lurk if the
    //          wave cannot start.
    //   Wave : does not move, stays pinned to its anchor while the rats run; handles damage.
    //   Exposed: the King stays visible for CfgExposed seconds before going back to Lurk.
    public class RatKingAI : MonoBehaviour
    {
        private Enemy enemy;
        private PhotonView photonView;
        private EnemyHealth health;
        private EnemyRigidbody erb;
        private Transform visuals;
        private Transform model;
        private Transform particles;
        /// <summary>
        /// follow is the rigidbody's follow target; followRest keeps its local position from Awake
        /// so MasterLogic can restore it after pinning it to the anchor.
        /// </summary>
        private Transform follow;
        private Vector3 followRest;
        private CapsuleCollider capsule;
        private Sound kingLoop;
        private Sound scurry;
        private AudioSource kingSrc;
        private AudioSource scurrySrc;
        /// <summary>
        /// Built in Awake from the vision-obstruct mask minus the King's own layers and the listed
        /// player, prop, enemy, ragdoll and trigger layers; used by the wall raycasts in
        /// LaunchWave.
        /// </summary>
        private int wallMask;
        /// <summary>
        /// Event codes passed to Event and matched in RatKingEventRPC.
        /// </summary>
        private const int EV_SQUEAL = 1;
        private const int EV_BURST = 2;
        private bool ready;
        /// <summary>
        /// Set to true by ApplyState on each state entry; the first MasterLogic pass of the new
        /// state clears it, so each state's entry block runs once.
        /// </summary>
        private bool stateImpulse = true;

        public enum State { Spawn, Lurk, Warn, Wave, Exposed }
        public State state = State.Spawn;
        /// <summary>
        /// stateTime counts seconds since the last ApplyState on every peer; stateTimer is a
        /// countdown used by Spawn; nextWave is a Time.time threshold before which Lurk will not
        /// trigger a wave.
        /// </summary>
        private float stateTimer, stateTime, nextWave = 0f, pathTimer, grabTimer, spawnTime;
        private float roamTimer;
        // Where the King stays anchored while the wave comes out (against the wall nearest to it).
        private Vector3 anchor, anchorFace, roamPoint;

        // ------------------------------------------------------------ wave
        private Vector3[] wavePts;
        /// <summary>
        /// Cumulative path length at each wave point; waveDist[0] is 0 and the last entry equals
        /// waveTotal.
        /// </summary>
        private float[] waveDist;
        private float waveTotal; // total length of the wave (metres) — it stops there
        private bool waveActive;
        /// <summary>
        /// Per-rat values, one per rat, refilled by EnsureRats for each wave: distance behind the
        /// head, sideways offset, and a phase seed for the sine wobbles.
        /// </summary>
        private float[] ratOff;
        private float[] ratLat;
        private float[] ratSeed;
        private GameObject ratRoot;
        private float squeakTimer, scratchTimer, t;
        /// <summary>
        /// Keyed by the id from U.Id: dmgDone is the whole damage dealt to that player in this
        /// wave; dmgAcc is fractional damage not yet applied. Both are cleared in LaunchWave.
        /// </summary>
        private readonly Dictionary<int, float> dmgDone = new Dictionary<int, float>();
        private readonly Dictionary<int, float> dmgAcc = new Dictionary<int, float>();

        /// <summary>
        /// Time.time on this peer when the wave path arrived; Head is measured from it.
        /// </summary>
        private float waveStart = -99f;
        private const float WaveDepth = 4f; // metres of comet tail
        private readonly List<Transform> rats = new List<Transform>();
        /// <summary>
        /// Registry of live instances; entries are added in Awake and removed in OnDestroy.
        /// </summary>
        internal static readonly List<RatKingAI> All = new List<RatKingAI>();
        /// <summary>
        /// Set by DebugBring and read once by OnSpawn so a forced spawn keeps the position
        /// DebugBring gives it.
        /// </summary>
        internal static float SkipTeleportUntil;

        internal static RatKingAI Existing()
        {
            // Destroyed components compare equal to null in Unity, so stale entries are dropped
            // before the first remaining one is returned.
            All.RemoveAll(a => a == null);
            if (All.Count <= 0)
            {
                return null;
            }
            return All[0];
        }

        // ---------------------------------------------------------------- lifecycle
        private void Awake()
        {
            // Lookups depend on the prefab hierarchy: "Rigidbody" and "Visuals" are siblings under
            // the parent, and "Particles" sits under the grandparent.
            enemy = GetComponent<Enemy>();
            photonView = GetComponent<PhotonView>();
            health = GetComponent<EnemyHealth>();
            Transform root = transform.parent;
            erb = root.Find("Rigidbody").GetComponent<EnemyRigidbody>();
            follow = erb ? erb.followTarget : null;
            if (follow)
            {
                followRest = follow.localPosition;
            }
            visuals = root.Find("Visuals");
            model = visuals ? visuals.Find("RatKingModel") : null;
            particles = root.parent.Find("Particles");
            Transform col = erb ? erb.transform.Find("Collider") : null;
            capsule = col ? col.GetComponent<CapsuleCollider>() : null;

            if (model)
            {
                Transform src = model.Find("King Squeaks");
                kingSrc = src ? src.GetComponent<AudioSource>() : null;
                kingLoop = Snd.Loop(Sounds.KingLoop, kingSrc, 0.6f);
            }

            // The scurry source is built in code as a child of this object: fully 3D, linear
            // falloff from 3 to 28 m, no Doppler, and silent until WaveTick moves and starts it.
            GameObject sound = new GameObject("Rat Wave Sound");
            sound.transform.SetParent(transform, false);
            scurrySrc = sound.AddComponent<AudioSource>();
            scurrySrc.playOnAwake = false;
            scurrySrc.loop = true;
            scurrySrc.spatialBlend = 1f;
            scurrySrc.rolloffMode = AudioRolloffMode.Linear;
            scurrySrc.minDistance = 3f;
            scurrySrc.maxDistance = 28f;
            scurrySrc.dopplerLevel = 0f;
            scurrySrc.volume = 0f;
            scurry = Snd.Loop(Sounds.Scurry, scurrySrc, 0.9f);

            // The spawn, hurt and death hooks are wired here; OnSpawn is what places the King and
            // starts the state machine.
            EnemyStateSpawn spawn = GetComponent<EnemyStateSpawn>();
            if (spawn)
            {
                spawn.OnSpawn.AddListener(OnSpawn);
            }
            if (health)
            {
                health.onHurt.AddListener(OnHurt);
                health.onDeath.AddListener(OnDeath);
            }

            // Walls only: the King's own colliders, players, props and enemies never count.
            int selfMask = 1 << erb.gameObject.layer;
            foreach (Collider c in erb.GetComponentsInChildren<Collider>(true))
            {
                selfMask |= 1 << c.gameObject.layer;
            }
            int otherMask = LayerMask.GetMask("Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "Enemy", "Ragdoll", "Triggers");
            wallMask = SemiFunc.LayerMaskGetVisionObstruct().value & ~selfMask & ~otherMask;

            // All four parts are needed; without them Update and LateUpdate return at once. The
            // instance is still added to All.
            ready = model && erb && follow && capsule;
            if (!ready)
            {
                Plugin.Log.LogError("RatKingAI: hierarchy incomplete, behaviour disabled.");
            }
            All.Add(this);
        }

        private void Start()
        {
            // Runs after every Awake; both sources exist by then (kingSrc only if the model had a
            // "King Squeaks" child).
            Snd.Route(kingSrc);
            Snd.Route(scurrySrc);
        }

        private void OnDisable()
        {
            // Stops the wave locally and hides the pool; EnsureRats switches ratRoot back on when
            // the next wave arrives.
            waveActive = false;
            if (ratRoot)
            {
                ratRoot.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (ratRoot)
            {
                Destroy(ratRoot);
            }
        }

        private void Update()
        {
            if (!ready)
            {
                return;
            }
            float dt = Time.deltaTime;
            // t drives every sine animation and wobble, and each peer counts it on its own.
            t += dt;
            // Clients count stateTime here, while the master counts it inside MasterLogic, so it
            // advances exactly once per frame on every peer.
            if (!U.Master)
            {
                stateTime += dt;
            }
            if (U.Master)
            {
                MasterLogic(dt);
            }
            // These run on every peer. On clients, state comes only from RatKingStateRPC, and the
            // wave only from RatWaveRPC.
            WaveTick(dt);
            Ambience(dt);
        }

        private void LateUpdate()
        {
            if (!ready)
            {
                return;
            }
            // Visuals copy the rigidbody pose every frame. The model is shown only in Wave and
            // Exposed.
            visuals.position = erb.transform.position;
            visuals.rotation = erb.transform.rotation;
            bool shown = state == State.Wave || state == State.Exposed;
            if (model.gameObject.activeSelf != shown)
            {
                model.gameObject.SetActive(shown);
            }
            if (shown)
            {
                // x and z scale by squash and y by 2 - squash, so a squash of 1.08 gives (1.08,
                // 0.92, 1.08). The two sines keep squash between 0.92 and 1.08.
                float squash = 1f + 0.05f * Mathf.Sin(t * 9f) + 0.03f * Mathf.Sin(t * 23f);
                model.localScale = new Vector3(squash, 2f - squash, squash);
                model.localRotation = Quaternion.Euler(6f * Mathf.Sin(t * 3.3f), 25f * Mathf.Sin(t * 1.1f), 6f * Mathf.Sin(t * 2.7f));
                // rise goes from 0 to 1 over the first 0.35 s of the state. The z offset is -0.35
                // * (1 - rise), so the model starts 0.35 m back and slides to 0.
                float rise = U.Smooth(0f, 0.35f, stateTime);
                model.localPosition = new Vector3(0f, -0.3f, -0.35f * (1f - rise));
            }
            Snd.PlayLoop(kingLoop, shown, 0.3f, 0.6f, 1f, 1f);
        }

        // ---------------------------------------------------------------- brain (master only)
        private void MasterLogic(float dt)
        {
            // Only the master calls this. It advances stateTime, pins or releases the follow
            // target, applies wave damage, then runs the current state.
            stateTime += dt;

            // While the wave runs and while exposed, the King stays pinned to its anchor and cannot be grabbed.
            if (state == State.Wave || state == State.Exposed)
            {
                // The pin works through the follow target. The slerp factor 1 - exp(-8·dt) does
                // not depend on frame rate; at 60 fps it covers about 12.5% of the remaining angle
                // each frame.
                follow.position = anchor;
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(anchorFace, Vector3.up), 1f - Mathf.Exp(-8f * dt));
                if ((grabTimer -= dt) <= 0f)
                {
                    // Grabs are broken four times a second rather than every frame.
                    grabTimer = 0.25f;
                    U.BreakGrabs(erb.physGrabObject);
                }
            }
            else if (follow.localPosition != followRest)
            {
                // Written only when it differs, so outside Wave and Exposed the follow target sits
                // at its rest offset.
                follow.localPosition = followRest;
            }

            if (state == State.Wave)
            {
                // Runs before the switch; WaveDamage itself returns early once waveActive has been
                // cleared.
                WaveDamage(dt);
            }

            switch (state)
            {
                case State.Spawn:
                    // On entry the King waits 1 s, and the first wave may not start until CfgFirst
                    // seconds after spawning.
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        stateTimer = 1f;
                        spawnTime = Time.time;
                        nextWave = Time.time + Plugin.CfgFirst.Value;
                    }
                    Halt();
                    if ((stateTimer -= dt) <= 0f)
                    {
                        SetState(State.Lurk);
                    }
                    break;

                case State.Lurk:
                {
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                    }
                    // Distance is a straight line from the agent. Under 10 m the King stops, up to
                    // 60 m he follows the player, and beyond that or with no valid player he
                    // roams.
                    PlayerAvatar near = Nearest(out float dist);
                    if (near && dist < 10f)
                    {
                        Halt();
                    }
                    else if (near && dist < 60f)
                    {
                        GoTo(near.transform.position, dt);
                    }
                    else
                    {
                        Roam(dt);
                    }
                    // All four checks must pass: wave cooldown over, a player exists, the player
                    // is within CfgTrigger metres, and neither is near the truck.
                    if (Time.time >= nextWave && near && dist <= Plugin.CfgTrigger.Value && FarFromTruck(near))
                    {
                        // A CfgWarn of 0 skips the warning: the wave is launched at once, and
                        // without a path the next one waits 10 s.
                        if (Plugin.CfgWarn.Value > 0f) SetState(State.Warn);
                        else if (LaunchWave(near)) SetState(State.Wave);
                        else nextWave = Time.time + 10f;
                    }
                    break;
                }

                case State.Warn:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        Event(EV_SQUEAL);
                    }
                    Halt();
                    // After CfgWarn seconds the nearest player is picked again with 5 m of slack
                    // (a CfgTrigger of 12 accepts up to 17 m). Any failure delays the next try by
                    // 10 s.
                    if (stateTime >= Plugin.CfgWarn.Value)
                    {
                        PlayerAvatar target = Nearest(out float dist);
                        if (target && dist <= Plugin.CfgTrigger.Value + 5f && FarFromTruck(target) && LaunchWave(target))
                        {
                            SetState(State.Wave);
                            return;
                        }
                        nextWave = Time.time + 10f;
                        SetState(State.Lurk);
                    }
                    break;

                case State.Wave:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                    }
                    Halt();
                    // Leaves for Exposed once WaveTick has cleared waveActive, but never during
                    // the first 0.5 s of the state.
                    if (!waveActive && stateTime > 0.5f)
                    {
                        SetState(State.Exposed);
                    }
                    break;

                case State.Exposed:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                    }
                    Halt();
                    if (stateTime >= Plugin.CfgExposed.Value)
                    {
                        // The upper bound is raised to at least the minimum, so a maximum of 20
                        // with a minimum of 30 always gives 30 s.
                        nextWave = Time.time + Random.Range(Plugin.CfgIntervalMin.Value,
                            Mathf.Max(Plugin.CfgIntervalMin.Value, Plugin.CfgIntervalMax.Value));
                        SetState(State.Lurk);
                    }
                    break;
            }
        }

        /// <summary>
        /// Picks the valid player closest in a straight line to the agent. With none, it returns
        /// null and dist stays float.MaxValue.
        /// </summary>
        private PlayerAvatar Nearest(out float dist)
        {
            PlayerAvatar best = null;
            dist = float.MaxValue;
            Vector3 from = enemy.NavMeshAgent.transform.position;
            foreach (PlayerAvatar p in U.Players())
            {
                if (!U.Valid(p))
                {
                    continue;
                }
                float d = Vector3.Distance(p.transform.position, from);
                if (d < dist)
                {
                    dist = d;
                    best = p;
                }
            }
            return best;
        }

        // Never near the truck: neither the King nor the player, and not while the player is inside it.
        private bool FarFromTruck(PlayerAvatar p)
        {
            // All three must hold. A player without RoomVolumeCheck counts as outside the truck.
            Vector3 truck = U.TruckPos();
            float safe = Plugin.CfgTruckSafe.Value;
            return Vector3.Distance(truck, enemy.NavMeshAgent.transform.position) >= safe
                && Vector3.Distance(truck, p.transform.position) >= safe
                && (!p.RoomVolumeCheck || !p.RoomVolumeCheck.inTruck);
        }

        // Picks the anchor and the path of the wave towards the player, then sends it to everybody.
        private bool LaunchWave(PlayerAvatar p)
        {
            // 1) Anchor: the nearest vertical wall around the King.
            Vector3 origin = enemy.NavMeshAgent.transform.position;
            // The origin is snapped to the navmesh within 2 m when possible, so the rays and the
            // path both start on walkable ground.
            if (NavMesh.SamplePosition(origin, out NavMeshHit hBase, 2f, NavMesh.AllAreas))
            {
                origin = hBase.position; // the King comes out from where he has been walking
            }
            // best is both the ray range and the current record. Each accepted hit shortens later
            // rays, so after 16 directions spaced 22.5° apart the closest steep wall within 3 m
            // wins.
            float best = 3f; // farther away never: he would have to move half the house
            Vector3 point = Vector3.zero, face = Vector3.zero;
            for (int i = 0; i < 16; i++)
            {
                Vector3 d = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
                RaycastHit rh;
                if (!U.Raycast(origin + Vector3.up * 0.45f, d, best, wallMask, out rh))
                {
                    continue;
                }
                // A |normal.y| below 0.4 keeps surfaces whose normal is within about 23.6° of
                // horizontal.
                if (Mathf.Abs(rh.normal.y) >= 0.4f)
                {
                    continue; // we prefer a vertical wall
                }
                best = rh.distance;
                point = rh.point;
                face = U.Flat(rh.normal).normalized;
            }

            if (face != Vector3.zero)
            {
                // The anchor sits 0.3 m out from the wall along its flattened normal, and the King
                // faces away from the wall.
                anchor = point + face * 0.3f;
                anchorFace = face;
                // If something blocks the line from the raised origin to that anchor, the wall is
                // dropped and the fallback below is used.
                if (U.Blocked(origin + Vector3.up * 0.45f, anchor, wallMask))
                {
                    face = Vector3.zero; // no hideout usable from there
                }
            }

            if (face == Vector3.zero)
            {
                // No usable wall nearby: we anchor where the King stands, facing the player.
                anchor = origin + Vector3.up * 0.3f;
                anchorFace = U.Flat(p.transform.position - origin).normalized;
                if (anchorFace == Vector3.zero)
                {
                    anchorFace = Vector3.forward;
                }
            }

            // 2) Path along the NAVMESH — the same walkways the player uses: they all go around the columns.
            // To the nearest navmesh point of the player.
            Vector3 goal = p.transform.position;
            if (NavMesh.SamplePosition(goal, out NavMeshHit hPl, 2f, NavMesh.AllAreas))
            {
                goal = hPl.position;
            }
            NavMeshPath path = new NavMeshPath();
            // The path needs a successful CalculatePath and at least two corners; otherwise no
            // wave and no event are sent.
            if (!NavMesh.CalculatePath(origin, goal, NavMesh.AllAreas, path) || path.corners.Length < 2)
            {
                Plugin.Log.LogInfo("[Roi des rats] No path to the player: wave cancelled.");
                return false;
            }

            List<Vector3> poly = new List<Vector3>(path.corners);

            // Extend the path: WaveLength ALWAYS matches the configured value, it is not the player's
            // distance that decides how far the King goes. The last segment of the path is extended /
            // the path is filled with invisible corners up to the configured length.
            float pathLen = 0f;
            // pathLen is the length of the corner polyline.
            for (int i = 1; i < poly.Count; i++)
            {
                pathLen += Vector3.Distance(poly[i - 1], poly[i]);
            }
            float wl = Plugin.CfgWaveLength.Value;
            // Example: with a wave length of 20 and a path of 14 m, a point 6 m beyond the last
            // corner is added along the last segment's flat direction. NavMesh.Raycast cuts it
            // short at a navmesh edge, and an extension of 0.5 m or less is dropped.
            if (pathLen < wl)
            {
                Vector3 end = poly[poly.Count - 1];
                Vector3 prev = poly[poly.Count - 2];
                Vector3 extDir = U.Flat(end - prev).normalized;
                if (extDir != Vector3.zero)
                {
                    Vector3 far = end + extDir * (wl - pathLen);
                    if (NavMesh.Raycast(end, far, out NavMeshHit ext, NavMesh.AllAreas))
                    {
                        far = ext.position; // it stops where the walkway ends
                    }
                    if (Vector3.Distance(end, far) > 0.5f)
                    {
                        poly.Add(far);
                    }
                }
            }

            // Resampling at constant pitch with a MAXIMUM length: past WaveLength, nothing.
            List<Vector3> pts = new List<Vector3> { poly[0] };
            float travelled = 0f;
            const float step = 0.5f;
            float acc = step;
            for (int i = 1; i < poly.Count && travelled < wl; i++)
            {
                Vector3 a = poly[i - 1], b = poly[i];
                float segLen = Vector3.Distance(a, b);
                while (acc <= segLen && travelled + step <= wl)
                {
                    pts.Add(Vector3.Lerp(a, b, acc / segLen));
                    travelled += step;
                    acc += step;
                }
                acc -= segLen;
            }

            // Fewer than three points means less than 1 m of path, so the wave is not started.
            if (pts.Count < 3)
            {
                return false;
            }

            // Each sample after the first adds 0.5 m, so (count - 1) * 0.5 is the wave length in
            // metres.
            Plugin.Log.LogInfo("[Roi des rats] Wave towards " + p.playerName + ": " + ((pts.Count - 1) * step).ToString("0") + " m.");
            // Per-wave damage records are reset before the new wave.
            dmgDone.Clear();
            dmgAcc.Clear();
            // The burst event goes out before the path RPC, once anchor already holds this wave's
            // value.
            Event(EV_BURST);

            // Points are packed as x, y, z triples so they can travel as one float array.
            float[] flat = new float[pts.Count * 3];
            for (int i = 0; i < pts.Count; i++)
            {
                flat[i * 3] = pts[i].x;
                flat[i * 3 + 1] = pts[i].y;
                flat[i * 3 + 2] = pts[i].z;
            }

            // In multiplayer every peer, master included, gets the path through the RPC; offline
            // the method is called directly with a default PhotonMessageInfo.
            if (U.MP)
            {
                photonView.RPC(nameof(RatWaveRPC), RpcTarget.All, flat);
            }
            else
            {
                RatWaveRPC(flat);
            }

            return true;
        }

        /// <summary>
        /// Master only. Damage builds up as dps·dt and is dealt in whole points once it reaches 2.5
        /// or would reach the cap. Example: with dps 12 at 60 fps, acc gains 0.2 per frame and hits
        /// 2.6 on frame 13, which deals 3. With done at 28 and a cap of 30, a hit fires as soon as
        /// acc reaches 2 and deals at most 2; after that the player is skipped for the rest of the
        /// wave.
        /// </summary>
        private void WaveDamage(float dt)
        {
            if (!waveActive)
            {
                return;
            }
            float dps = Plugin.CfgDps.Value;
            float cap = Plugin.CfgDamageCap.Value;
            foreach (PlayerAvatar p in U.Players())
            {
                if (!U.Valid(p) || !Inside(p.transform.position))
                {
                    continue;
                }
                int id = U.Id(p);
                float done = dmgDone.TryGetValue(id, out float d) ? d : 0f;
                if (done >= cap)
                {
                    continue;
                }
                float acc = (dmgAcc.TryGetValue(id, out float a) ? a : 0f) + dps * dt;
                if (acc >= 2.5f || done + acc >= cap)
                {
                    int hit = Mathf.Min(Mathf.RoundToInt(acc), Mathf.RoundToInt(cap - done));
                    if (hit > 0)
                    {
                        U.Hurt(p, hit, enemy);
                        done += hit;
                    }
                    // Whatever rounding adds or drops is discarded: acc restarts from zero after
                    // each hit.
                    acc = 0f;
                }
                dmgAcc[id] = acc;
                dmgDone[id] = done;
            }
        }

        // Aimless wandering between random level points (never the truck's) while no player is near.
        private void Roam(float dt)
        {
            // A new target is picked every 25 s or once within 1.5 m horizontally. A pick that
            // lands on a truck point or a null entry keeps the previous roamPoint.
            if ((roamTimer -= dt) <= 0f || U.Flat(roamPoint - enemy.NavMeshAgent.transform.position).magnitude < 1.5f)
            {
                roamTimer = 25f;
                List<LevelPoint> pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
                if (pts != null && pts.Count > 0)
                {
                    LevelPoint lp = pts[Random.Range(0, pts.Count)];
                    if (lp && !lp.Truck)
                    {
                        roamPoint = lp.transform.position;
                    }
                }
            }
            GoTo(roamPoint, dt);
        }

        private void GoTo(Vector3 p, float dt)
        {
            // The destination is snapped to the navmesh within 2 m and refreshed at most every 0.5
            // s. The speed override is applied every frame.
            if ((pathTimer -= dt) <= 0f)
            {
                pathTimer = 0.5f;
                if (NavMesh.SamplePosition(p, out NavMeshHit nh, 2f, NavMesh.AllAreas))
                {
                    p = nh.position;
                }
                enemy.NavMeshAgent.SetDestination(p);
            }
            enemy.NavMeshAgent.OverrideAgent(Plugin.CfgHiddenSpeed.Value, 8f, 0.6f);
        }

        private void Halt()
        {
            // Called every frame in every state except Lurk, so the agent stays stopped while it
            // is not hunting.
            enemy.NavMeshAgent.Stop(0.2f);
        }

        // ----------------------------------------------------------------- network wave
        [PunRPC]
        private void RatWaveRPC(float[] flat, PhotonMessageInfo info = default)
        {
            // Only calls the master is allowed to send are accepted, and at least two points (six
            // floats) are needed. Extra floats past a whole triple are ignored by the integer
            // division.
            if (!SemiFunc.MasterOnlyRPC(info) || flat == null || flat.Length < 6)
            {
                return;
            }
            Vector3[] pts = new Vector3[flat.Length / 3];
            for (int i = 0; i < pts.Length; i++)
            {
                pts[i] = new Vector3(flat[i * 3], flat[i * 3 + 1], flat[i * 3 + 2]);
            }
            // Rebuilds the cumulative distances locally so PointAt can map any arc length to a
            // position.
            wavePts = pts;
            waveDist = new float[pts.Length];
            for (int i = 1; i < pts.Length; i++)
            {
                waveDist[i] = waveDist[i - 1] + Vector3.Distance(pts[i - 1], pts[i]);
            }
            waveTotal = waveDist[pts.Length - 1];
            // Each peer starts its head from the moment the RPC reached it, so the rats run on
            // each peer's own clock.
            waveStart = Time.time;
            waveActive = true;
            EnsureRats();
        }

        // Builds the rat pool, then spreads the rats over the depth and the width of the wave:
        // the tail is narrower than the head.
        private void EnsureRats()
        {
            // The pool grows to CfgRats and never shrinks; WaveTick only drives the first min(pool
            // size, ratOff length) rats. Without the rat mesh it returns before the per-rat arrays
            // are refilled.
            int n = Plugin.CfgRats.Value;
            if (!ratRoot)
            {
                ratRoot = new GameObject("Rat Wave");
                rats.Clear();
            }
            ratRoot.SetActive(true);
            if (PrefabBuilder.RatPart.Mesh == null)
            {
                return;
            }
            while (rats.Count < n)
            {
                GameObject rp = Kit.Prop("Rat", PrefabBuilder.RatPart, Vector3.zero, Quaternion.identity,
                    Random.Range(0.85f, 1.2f));
                rp.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rp.transform.SetParent(ratRoot.transform, true);
                rp.SetActive(false);
                rats.Add(rp.transform);
            }
            // Offsets and seeds assigned once per wave.
            ratOff = new float[n];
            ratLat = new float[n];
            ratSeed = new float[n];
            for (int i = 0; i < n; i++)
            {
                // u^0.8 is at least u on [0, 1], so offsets lean towards the tail; u = 0.5 gives
                // about 2.3 m behind the head.
                ratOff[i] = Mathf.Pow(Random.value, 0.8f) * WaveDepth;
                // The usable width shrinks from 100% at the head to 60% at 4 m back; with a width
                // of 2, rats spread ±1 m at the head and ±0.6 m at the tail.
                ratLat[i] = (Random.value - 0.5f) * Plugin.CfgWaveWidth.Value * (1f - 0.4f * ratOff[i] / WaveDepth);
                ratSeed[i] = Random.value * 100f;
            }
        }

        /// <summary>
        /// Arc length the head has covered since waveStart, at CfgWaveSpeed metres per second.
        /// </summary>
        private float Head => (Time.time - waveStart) * Plugin.CfgWaveSpeed.Value;

        /// <summary>
        /// Clamps s to the path, then scans for the first segment whose end distance reaches s.
        /// Example with 0.5 m spacing: s = 1.2 stops at i = 3 and lerps 0.4 of the way from point 2
        /// to point 3. The 0.0001 floor avoids dividing by zero on repeated points.
        /// </summary>
        private Vector3 PointAt(float s, out Vector3 tangent)
        {
            tangent = Vector3.forward;
            if (wavePts == null)
            {
                return Vector3.zero;
            }
            s = Mathf.Clamp(s, 0f, waveTotal);
            int i = 1;
            while (i < waveDist.Length - 1 && waveDist[i] < s)
            {
                i++;
            }
            float seg = Mathf.Max(0.0001f, waveDist[i] - waveDist[i - 1]);
            tangent = (wavePts[i] - wavePts[i - 1]) / seg;
            return Vector3.Lerp(wavePts[i - 1], wavePts[i], (s - waveDist[i - 1]) / seg);
        }

        // Is this position inside the moving band of rats?
        private bool Inside(Vector3 feet)
        {
            if (!waveActive || wavePts == null)
            {
                return false;
            }
            float head = Head;
            float back = head - WaveDepth;
            float w = Plugin.CfgWaveWidth.Value * 0.5f + 0.35f;
            for (float s = Mathf.Max(0f, back); s <= Mathf.Min(head, waveTotal); s += 0.25f)
            {
                Vector3 c = PointAt(s, out _);
                if (Mathf.Abs(feet.y - c.y) >= 1.3f)
                {
                    continue;
                }
                Vector3 off = U.Flat(feet - c);
                if (off.magnitude < w)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The wave ends when the tail passes the end. With a 20 m path and a speed of 8, head - 4
        /// exceeds 20 after 3 s.
        /// </summary>
        private void WaveTick(float dt)
        {
            if (!waveActive)
            {
                Snd.PlayLoop(scurry, false, 0.2f, 0.6f, 1f, 1f);
                return;
            }
            float head = Head;
            if (head - WaveDepth > waveTotal)
            {
                waveActive = false;
                foreach (Transform rat in rats)
                {
                    if (rat)
                    {
                        rat.gameObject.SetActive(false);
                    }
                }
                Snd.PlayLoop(scurry, false, 0.2f, 0.6f, 1f, 1f);
                return;
            }

            // The sound follows just behind the head of the wave.
            Vector3 hp = PointAt(Mathf.Clamp(head - 1.6f, 0f, waveTotal), out _);
            scurrySrc.transform.position = hp + Vector3.up * 0.2f;
            Snd.PlayLoop(scurry, true, 0.2f, 0.6f, 1f, 1f);

            // Guards both the pool and the per-rat arrays; n is 0 when ratOff is null.
            int n = Mathf.Min(rats.Count, ratOff != null ? ratOff.Length : 0);
            for (int i = 0; i < n; i++)
            {
                Transform rat = rats[i];
                if (!rat)
                {
                    continue;
                }
                // Each rat sits ratOff behind the head with a ±0.25 m wobble, and is hidden
                // outside [0, waveTotal]. Rats therefore appear one by one at the start and vanish
                // one by one at the end.
                float s = head - ratOff[i] + Mathf.Sin(t * 3f + ratSeed[i]) * 0.25f;
                bool vis = s >= 0f && s <= waveTotal;
                if (rat.gameObject.activeSelf != vis)
                {
                    rat.gameObject.SetActive(vis);
                }
                if (!vis)
                {
                    continue;
                }
                Vector3 c = PointAt(s, out Vector3 tan);
                Vector3 flat = U.Flat(tan);
                Vector3 dir = flat.normalized;
                if (dir == Vector3.zero)
                {
                    dir = Vector3.forward;
                }
                // up × dir is the horizontal perpendicular to the path, so lat moves the rat
                // sideways, with a further ±0.12 m wobble.
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                float lat = ratLat[i] + Mathf.Sin(t * 5f + ratSeed[i] * 1.7f) * 0.12f;
                // hop adds a bounce of up to 0.05 m, plus 0.09 m for every fifth rat.
                float hop = Mathf.Abs(Mathf.Sin(t * 16f + ratSeed[i])) * 0.05f
                          + (i % 5 == 0 ? 0.09f : 0f); // every fifth rat rides higher, on the others
                rat.position = c + side * lat + Vector3.up * (0.02f + hop);
                rat.rotation = Quaternion.LookRotation(dir, Vector3.up)
                             * Quaternion.Euler(-6f * Mathf.Sin(t * 16f + ratSeed[i]),
                                                18f * Mathf.Sin(t * 7f + ratSeed[i]), 0f);
            }

            // The rat wave slows the local player standing in it.
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            // Each peer checks only its own local player, re-applying the 0.2 s slow every frame
            // while that player is inside the band.
            if (U.Valid(local) && Inside(local.transform.position) && PlayerController.instance)
            {
                PlayerController.instance.OverrideSpeed(Plugin.CfgSlow.Value, 0.2f, -1f);
            }

            // EXTRA squeaks near the mass, so its position can be guessed by ear.
            squeakTimer -= dt;
            // Every 0.12 to 0.3 s a random pooled rat squeaks, but only if it is visible at that
            // moment.
            if (squeakTimer <= 0f && n > 0)
            {
                squeakTimer = Random.Range(0.12f, 0.3f);
                Transform rr = rats[Random.Range(0, n)];
                if (rr && rr.gameObject.activeSelf)
                {
                    Snd.Play(Sounds.Squeak, rr.position, 0.7f, Random.Range(0.85f, 1.3f));
                }
            }
        }

        // Squeaks and scratches from the walls: how he gives away his position.
        private void Ambience(float dt)
        {
            // Active only in Lurk and Warn. During Warn it squeaks louder every 0.25 to 0.5 s;
            // while lurking, every 5 to 12 s it is a squeak or a scratch at even odds.
            if (state != State.Lurk && state != State.Warn)
            {
                return;
            }
            scratchTimer -= dt;
            if (scratchTimer > 0f)
            {
                return;
            }
            scratchTimer = state == State.Warn ? Random.Range(0.25f, 0.5f) : Random.Range(5f, 12f);
            Vector3 pos = erb.transform.position;
            if (state == State.Warn || Random.value < 0.5f)
            {
                Snd.Play(Sounds.Squeak, pos, state == State.Warn ? 0.8f : 0.45f, Random.Range(0.9f, 1.3f));
            }
            else
            {
                Snd.Play(Sounds.Scratch, pos, 0.5f, 1f);
            }
        }

        // ---------------------------------------------------------------- network states
        private void SetState(State s)
        {
            // Master-side change: applied locally, then sent to the other peers. Asking for the
            // current state does nothing, which is why OnSpawn resets Spawn by hand.
            if (s == state)
            {
                return;
            }
            ApplyState(s);
            SyncState();
        }

        /// <summary>
        /// Others only, since the master has already applied the state itself.
        /// </summary>
        private void SyncState()
        {
            if (U.MP)
            {
                photonView.RPC(nameof(RatKingStateRPC), RpcTarget.Others, (int)state);
            }
        }

        [PunRPC]
        private void RatKingStateRPC(int s, PhotonMessageInfo info = default)
        {
            // Accepted only from the master, and applied only when it differs from the local
            // state.
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            if (s != (int)state)
            {
                ApplyState((State)s);
            }
        }

        private void ApplyState(State s)
        {
            // Runs on every peer, so timers, the entry flag and the capsule size stay in step with
            // the state.
            State old = state;
            state = s;
            stateImpulse = true;
            stateTimer = 0f;
            stateTime = 0f;
            if (U.Master)
            {
                Plugin.Log.LogInfo("[Roi des rats] " + old + " -> " + s);
            }

            // Full-size capsule while he is out (wave and exposed) so he can be hit; almost none while hidden.
            bool exposed = s == State.Exposed || s == State.Wave;
            if (capsule)
            {
                // Out: radius 0.3 m, height 0.62 m. Hidden: radius 0.02 m, height 0.05 m.
                capsule.radius = exposed ? 0.3f : 0.02f;
                capsule.height = exposed ? 0.62f : 0.05f;
            }

            // The scratch marks the Exposed to Lurk return on every peer.
            if (s == State.Lurk && old == State.Exposed)
            {
                Snd.Play(Sounds.Scratch, erb.transform.position, 0.8f, 0.8f);
            }
        }

        /// <summary>
        /// Sends to every peer, sender included, in multiplayer, and calls the handler directly
        /// offline.
        /// </summary>
        private void Event(int ev)
        {
            if (U.MP)
            {
                photonView.RPC(nameof(RatKingEventRPC), RpcTarget.All, ev);
            }
            else
            {
                RatKingEventRPC(ev);
            }
        }

        [PunRPC]
        private void RatKingEventRPC(int ev, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            // anchor is assigned only in LaunchWave, which runs on the master. A peer where it is
            // still Vector3.zero plays the burst at the rigidbody instead.
            Vector3 pos = erb.transform.position;
            if (ev == EV_SQUEAL)
            {
                Snd.Play(Sounds.Squeal, pos, 1f, 1f);
            }
            else if (ev == EV_BURST)
            {
                Snd.Play(Sounds.Burst, anchor != Vector3.zero ? anchor : pos, 1f, 1f);
                U.Shake(pos, 3f, 0.3f, 2f, 10f);
            }
        }

        // ---------------------------------------------------------------- events
        private void OnSpawn()
        {
            // Cleared on every peer, but only the master goes on to place the King and reset the
            // state.
            waveActive = false; // flat private fields: local in each client
            if (!U.Master)
            {
                return;
            }
            // It LIVES under the floor: spawn straight at a quiet point in its world.
            bool sorted = Time.time < SkipTeleportUntil; // just brought in: position already set
            if (sorted)
            {
                SkipTeleportUntil = 0f;
            }
            if (!sorted && Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out Vector3 under))
            {
                enemy.EnemyTeleported(under);
                sorted = true;
            }
            if (!sorted)
            {
                sorted = SemiFunc.EnemySpawn(enemy);
            }
            if (!sorted)
            {
                return;
            }
            Plugin.Log.LogInfo("[Roi des rats] Spawned (hidden in the walls) at " + erb.transform.position);
            // SetState ignores the current state, so when already in Spawn the entry is reset by
            // hand and broadcast.
            if (state == State.Spawn)
            {
                stateImpulse = true;
                stateTimer = 0f;
                stateTime = 0f;
                SyncState();
            }
            else
            {
                SetState(State.Spawn);
            }
        }

        /// <summary>
        /// Forces a spawn and teleport to pos. The 5 s SkipTeleportUntil window makes OnSpawn keep
        /// this position, and the next wave may start 3 s later.
        /// </summary>
        internal void DebugBring(Vector3 pos)
        {
            EnemyParent parent = enemy.EnemyParent;
            if (parent && !parent.Spawned)
            {
                SkipTeleportUntil = Time.time + 5f; // spawn + move afterwards: only the move
                parent.Spawn();
            }
            enemy.EnemyTeleported(pos);
            SetState(State.Spawn);
            nextWave = Time.time + 3f;
            stateImpulse = false;     // skip Spawn state (hides it a second)
            // With the entry block skipped, the Spawn countdown is set here: Lurk begins after 1 s
            // and keeps the 3 s nextWave instead of CfgFirst.
            stateTimer = 1f;
        }

        private void OnHurt()
        {
            // Plays on every peer where the hurt hook fires.
            Snd.Play(Sounds.Hurt, erb.transform.position, 0.9f, 1f);
        }

        private void OnDeath()
        {
            Vector3 pos = erb.transform.position;
            // The particle root is moved to the rigidbody before every child system plays, so the
            // burst shows where the King died.
            Snd.Play(Sounds.Death, pos, 1f, 1f);
            if (particles)
            {
                particles.position = pos;
                foreach (ParticleSystem ps in particles.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Play(true);
                }
            }
            // Only the master despawns the enemy.
            if (U.Master)
            {
                enemy.EnemyParent.Despawn();
            }
        }
    }
}
