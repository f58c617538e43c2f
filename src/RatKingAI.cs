/*
 * Runs a wall-dwelling enemy through the cycle Spawn, Lurk, Warn, Wave, Exposed, Flee and back to
 * Lurk. The master client runs MasterLogic and sends state changes and one-shot sound events to
 * the others through Photon RPCs. Every client animates the model and the rat wave locally. A wave
 * is built on the master by LaunchWave from a NavMesh path resampled into 0.5 m points, flattened
 * into a float array and delivered to everyone by RatWaveRPC. Each receiver rebuilds the path
 * distances and moves pooled rat props along it in WaveTick, while only the master applies damage
 * in WaveDamage. If Awake cannot find the model, rigidbody, follow target and capsule, ready stays
 * false and the per-frame methods do nothing.
 */
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace RoiDesRats
{
    /// <summary>
    /// Sits next to Enemy, PhotonView and EnemyHealth. Awake expects sibling objects named
    /// "Rigidbody" and "Visuals" under the parent transform, and "Particles" one level further up.
    /// </summary>
    public class RatKingAI : MonoBehaviour
    {
        /// <summary>
        /// Out() is true for Wave, Exposed and Flee only. In those states the model is shown, the
        /// collider is full size and the body can be grabbed and slammed; in Spawn, Lurk and Warn
        /// he is hidden.
        /// </summary>
        public enum State { Spawn, Lurk, Warn, Wave, Exposed, Flee }

        // événements
        const int EV_SQUEAL = 1, EV_BURST = 2, EV_BURROW = 3;
        /// <summary>
        /// Inside tests the band from the head back by this depth, and WaveTick ends the wave once
        /// that tail passes the end of the path.
        /// </summary>
        const float WaveDepth = 4f; // le gros des rats : 0 → 4 m derrière la tête
        /// <summary>
        /// After a release while out, Dropped stays true for this many seconds. During that time
        /// FixedUpdate adds gravity and damping, and Flee stops steering.
        /// </summary>
        const float DropTime = 1.2f;

        // Life cycle
        bool stateImpulse = true;
        /// <summary>
        /// -1 keeps Dropped false until the first release.
        /// </summary>
        float droppedUntil = -1f;
        /// <summary>
        /// Starts well in the past so the 0.4 s slam cooldown never blocks the first slam.
        /// </summary>
        float lastSlam = -9f;
        /// <summary>
        /// Starts far in the past so the CfgForget window is already closed and Lurk roams instead
        /// of chasing a remembered spot.
        /// </summary>
        float lastHeardTime = -99f;
        /// <summary>
        /// LateUpdate only sinks the model while this is positive. EV_BURROW sets it on every
        /// client, and ApplyState clears it on entering any state but Flee.
        /// </summary>
        float burrowStart = -1f;

        // Wave damage: HP dealt and accumulator, per player
        readonly Dictionary<int, float> dmgDone = new Dictionary<int, float>();
        /// <summary>
        /// Both dictionaries are keyed by U.Id of the player and cleared by LaunchWave, so the
        /// damage cap applies per player per wave.
        /// </summary>
        readonly Dictionary<int, float> dmgAcc = new Dictionary<int, float>();

        // Chasing wave
        float waveStart = -99f;
        /// <summary>
        /// Pooled rat props, created once by EnsureRats and reused across waves; they are parented
        /// to ratRoot, not to the enemy.
        /// </summary>
        readonly List<Transform> rats = new List<Transform>();
        /// <summary>
        /// Path points about 0.5 m apart, as received by RatWaveRPC.
        /// </summary>
        Vector3[] wavePts;
        /// <summary>
        /// Cumulative distance from the first point to each point; waveDist[0] is 0 and the last
        /// entry equals waveTotal.
        /// </summary>
        float[] waveDist;
        float waveTotal;
        bool waveActive;
        /// <summary>
        /// Per rat: distance behind the head, sideways offset and animation phase seed, all rebuilt
        /// on every wave.
        /// </summary>
        float[] ratOff, ratLat, ratSeed;
        GameObject ratRoot;

        // References

        Enemy enemy;
        PhotonView photonView;
        EnemyHealth health;
        EnemyRigidbody erb;
        Transform visuals, model, particles, follow;
        Vector3 followRest;
        CapsuleCollider capsule;
        Sound kingLoop, scurry;
        AudioSource kingSrc, scurrySrc;
        /// <summary>
        /// Built in Awake and used by every wall raycast in PlanFlee and LaunchWave.
        /// </summary>
        int wallMask;

        /// <summary>
        /// Registry of instances; entries are added in Awake even when not ready and removed in
        /// OnDestroy.
        /// </summary>
        internal static readonly List<RatKingAI> All = new List<RatKingAI>();
        /// <summary>
        /// Static so DebugBring can tell the next OnSpawn to keep the position it already set
        /// instead of teleporting.
        /// </summary>
        internal static float SkipTeleportUntil;
        bool ready;

        public State state;
        /// <summary>
        /// stateTimer counts down inside a state and stateTime counts up from the last ApplyState.
        /// nextWave is the earliest time a wave may trigger; pathTimer and grabTimer throttle path
        /// requests and grab breaking.
        /// </summary>
        float stateTimer, stateTime, nextWave, pathTimer, grabTimer, spawnTime;
        float roamTimer;
        /// <summary>
        /// anchor and anchorFace come from LaunchWave and hold the body in place, facing away from
        /// the wall, while out and not fleeing.
        /// </summary>
        Vector3 anchor, anchorFace, roamPoint;
        Vector3 fleeTarget, fleeFace;
        /// <summary>
        /// heldBefore stores the previous frame's grab state, so a release shows up as a one-frame
        /// justDropped.
        /// </summary>
        bool fleePlanned, heldBefore, burrowing;
        Vector3 lastHeard;

        float squeakTimer, scratchTimer;
        /// <summary>
        /// Local animation clock that drives the breathing, rat jitter and hops; it is not
        /// synchronized between clients.
        /// </summary>
        float t;

        // First living one, purging dead leftovers.
        internal static RatKingAI Existing()
        {
            // The lambda parameter is typed RatKingAI, so Unity's overloaded == also treats
            // destroyed components as null and removes them.
            All.RemoveAll(a => a == null);
            return All.Count > 0 ? All[0] : null;
        }

        void Awake()
        {
            enemy = GetComponent<Enemy>();
            OrbRescue.Attach(enemy);
            photonView = GetComponent<PhotonView>();
            health = GetComponent<EnemyHealth>();

            // The enemy parts live under this component's parent transform, and the Particles
            // object sits one level higher.
            Transform root = transform.parent;
            erb = root.Find("Rigidbody").GetComponent<EnemyRigidbody>();
            follow = erb ? erb.followTarget : null;
            // The rest local position is saved so MasterLogic can snap the follow target back
            // while hidden.
            if (follow) followRest = follow.localPosition;
            visuals = root.Find("Visuals");
            model = visuals ? visuals.Find("RatKingModel") : null;
            particles = root.parent.Find("Particles");
            Transform col = erb ? erb.transform.Find("Collider") : null;
            capsule = col ? col.GetComponent<CapsuleCollider>() : null;

            if (model)
            {
                Transform ks = model.Find("King Squeaks");
                kingSrc = ks ? ks.GetComponent<AudioSource>() : null;
                // The king's looping voice uses the AudioSource found on the "King Squeaks" child;
                // LateUpdate turns it on only while the model is shown.
                kingLoop = Snd.Loop(Sounds.KingLoop, kingSrc, 0.6f);
            }

            // Sound of the wave, spatialized near its head
            var sc = new GameObject("Rat Wave Sound");
            // A child of this object so it is cleaned up with the enemy. WaveTick moves it to a
            // point just behind the wave head each frame.
            sc.transform.SetParent(transform, false);
            scurrySrc = sc.AddComponent<AudioSource>();
            scurrySrc.playOnAwake = false;
            scurrySrc.loop = true;
            scurrySrc.spatialBlend = 1f;
            scurrySrc.rolloffMode = AudioRolloffMode.Linear;
            scurrySrc.minDistance = 3f;
            scurrySrc.maxDistance = 28f;
            scurrySrc.dopplerLevel = 0f;
            scurrySrc.volume = 0f;
            scurry = Snd.Loop(Sounds.Scurry, scurrySrc, 0.9f);

            var ess = GetComponent<EnemyStateSpawn>();
            // OnSpawn runs for every spawn event, including respawns, and resets the state
            // machine.
            if (ess) ess.OnSpawn.AddListener(OnSpawn);
            if (health)
            {
                health.onHurt.AddListener(OnHurt);
                health.onDeath.AddListener(OnDeath);
            }

            // Walls to hide against: everything vision-obstructing, minus props and entities
            int own = 1 << erb.gameObject.layer;
            // Gathers the layers of his own rigidbody and colliders so wall rays do not hit his
            // own body.
            foreach (Collider c in erb.GetComponentsInChildren<Collider>(true))
                own |= 1 << c.gameObject.layer;
            int notWalls = LayerMask.GetMask("Player", "PhysGrabObject", "PhysGrabObjectCart",
                                         "PhysGrabObjectHinge", "Enemy", "Ragdoll", "Triggers");
            // The mask starts from the vision-obstructing layers. It removes his own layers except
            // Default, so walls on Default still count, and then removes players, grabbable props,
            // enemies, ragdolls and triggers.
            wallMask = (int)SemiFunc.LayerMaskGetVisionObstruct() & ~(own & ~LayerMask.GetMask("Default")) & ~notWalls;

            // RatSlam sits on the rigidbody's object and forwards its collisions to Body.
            var slam = erb.gameObject.AddComponent<RatSlam>();
            slam.ai = this;

            // Every per-frame method checks this flag, and so does Body.
            ready = model && erb && follow && capsule;
            if (!ready) Plugin.Log.LogError("RatKingAI: hierarchy incomplete, behaviour disabled.");
            All.Add(this);
        }

        void Start()
        {
            // Done in Start rather than Awake, after both AudioSources exist; Snd.Route is applied
            // to each.
            Snd.Route(kingSrc);
            Snd.Route(scurrySrc);
        }

        void OnDisable()
        {
            // ratRoot lives outside the enemy hierarchy, so it must be hidden by hand when the
            // enemy is disabled.
            waveActive = false;
            if (ratRoot) ratRoot.SetActive(false);
        }

        void OnDestroy()
        {
            All.Remove(this);
            // The rat root sits outside the enemy hierarchy, so it is destroyed explicitly.
            if (ratRoot) Object.Destroy(ratRoot);
        }

        void Update()
        {
            if (!ready) return;
            float dt = Time.deltaTime;
            t += dt;
            // Clients run the state timer on their own; the Master does it in MasterLogic.
            if (!U.Master) stateTime += dt;
            // Only the master advances stateTime inside MasterLogic, which keeps it from being
            // counted twice per frame.
            if (U.Master) MasterLogic(dt);
            // WaveTick and Ambience run on every client, so each one draws its own rats and plays
            // its own sounds.
            WaveTick(dt);
            Ambience(dt);
        }

        void LateUpdate()
        {
            if (!ready) return;
            // Visuals follow the rigidbody
            visuals.position = erb.transform.position;
            // The visuals copy the physics body's pose every frame after physics and animation
            // have run.
            visuals.rotation = erb.transform.rotation;

            // The model is only active while out, and SetActive is called only when the wanted
            // value differs.
            bool show = Out(state);
            if (model.gameObject.activeSelf != show) model.gameObject.SetActive(show);
            if (show)
            {
                // Breathing and wobbling
                float br = 1f + 0.05f * Mathf.Sin(t * 9f) + 0.03f * Mathf.Sin(t * 23f);
                // Y scale is 2 - br, so the model squashes as it widens. For example, br = 1.08
                // gives a scale of (1.08, 0.92, 1.08).
                model.localScale = new Vector3(br, 2f - br, br);
                model.localRotation = Quaternion.Euler(6f * Mathf.Sin(t * 3.3f), 25f * Mathf.Sin(t * 1.1f), 6f * Mathf.Sin(t * 2.7f));
                // Slides out after appearing, and sinks and shrinks while burrowing.
                float curl = state == State.Flee ? 1f : U.Smooth(0f, 0.35f, stateTime);
                // dig ramps from 0 to 1 over 0.7 s after burrowStart. At 0.35 s, dig is 0.5: the
                // model sits 0.025 m lower, 0.25 m further forward and at 0.825 times its scale.
                float dig = state == State.Flee && burrowStart > 0f
                    ? Mathf.Clamp01((Time.time - burrowStart) / 0.7f) : 0f;
                // curl is U.Smooth over the first 0.35 s of stateTime, so after appearing the
                // model moves from 0.35 m back to its resting spot; in Flee, curl is fixed at 1.
                model.localPosition = new Vector3(0f, -0.30f - 0.05f * dig, -0.35f * (1f - curl) + 0.5f * dig);
                if (dig > 0f) model.localScale *= 1f - 0.35f * dig;
            }

            // The king's loop plays only while the model is shown.
            Snd.PlayLoop(kingLoop, show, 0.3f, 0.6f, 1f, 1f);
        }

        // Master-Client logic

        void MasterLogic(float dt)
        {
            // The master's copy of the state clock; clients advance theirs in Update.
            stateTime += dt;

            // While out, grabs are broken periodically unless holding is allowed;
            // a held body drags the follow target along.
            bool held = Held();
            // While out, the body is a physics object players can grab. While hidden, the follow
            // target is pinned to its rest position.
            if (Out(state))
            {
                // When CfgHoldTime is zero or less, any grab on him is broken every 0.25 s while
                // he is out.
                if (Plugin.CfgHoldTime.Value <= 0f)
                {
                    if ((grabTimer -= dt) <= 0f) { grabTimer = 0.25f; U.BreakGrabs(erb.physGrabObject); }
                }
                // While held, the follow target tracks the body so it is not pulled back toward
                // the anchor.
                if (held) follow.position = erb.transform.position;
                else if (state != State.Flee)
                {
                    // Stays on his anchor, facing away from the wall.
                    follow.position = anchor;
                    // 1 - exp(-8·dt) makes the turn speed independent of frame rate; at 60 fps
                    // each frame closes about 12.5% of the remaining angle.
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(anchorFace, Vector3.up), 1f - Mathf.Exp(-8f * dt));
                }
            }
            else
            {
                // Snaps the follow target back to rest, in case he went into hiding while
                // displaced.
                if (follow.localPosition != followRest) follow.localPosition = followRest;
                // While hidden, grabs are broken every 0.25 s whatever the config says.
                if (held && (grabTimer -= dt) <= 0f) { grabTimer = 0.25f; U.BreakGrabs(erb.physGrabObject); }
            }
            // True on exactly one frame, the first one after the last grabbing player lets go.
            bool justDropped = heldBefore && !held;
            heldBefore = held;
            // A release leaves the body to physics for a short while.
            if (justDropped && Out(state)) droppedUntil = Time.time + DropTime;

            // Damage is applied on the master only, whatever the clients draw.
            if (state == State.Wave)
                WaveDamage(dt);

            switch (state)
            {
                case State.Spawn:
                    {
                        // On entering Spawn he waits 1 s, and the first wave cannot trigger for
                        // CfgFirst seconds after spawning.
                        if (stateImpulse)
                        {
                            stateImpulse = false;
                            stateTimer = 1f;
                            spawnTime = Time.time;
                            nextWave = Time.time + Plugin.CfgFirst.Value;
                        }
                        Halt();
                        if ((stateTimer -= dt) <= 0f) SetState(State.Lurk);
                        break;
                    }
                case State.Lurk:
                    {
                        if (stateImpulse) { stateImpulse = false; }
                        // Distance is measured from the NavMeshAgent, not the rigidbody. The
                        // result is null, with float.MaxValue, when no player is valid.
                        PlayerAvatar near = Nearest(out float dist);
                        // Players within notice range are heard (distance measured from the NavMeshAgent)
                        if (near != null && dist <= Plugin.CfgNotice.Value)
                        {
                            // Remembers the last spot where a player was within notice range, for
                            // the chase below.
                            lastHeard = near.transform.position;
                            lastHeardTime = Time.time;
                        }
                        // Under 10 m he stops; otherwise he follows, goes to the last heard spot or roams.
                        if (near != null && dist < 10f && dist <= Plugin.CfgNotice.Value) Halt();
                        else if (near != null && dist <= Plugin.CfgNotice.Value) GoTo(near.transform.position, dt);
                        else
                        {
                            // A remembered spot is chased for CfgForget seconds, until he is
                            // within 2 m of it on the horizontal plane; after that he roams.
                            if (Time.time - lastHeardTime < Plugin.CfgForget.Value && U.Flat(lastHeard - erb.transform.position).magnitude > 2f) GoTo(lastHeard, dt);
                            else Roam(dt);
                        }
                        // A wave needs the cooldown to be over, the nearest player within trigger
                        // range and both of them away from the truck.
                        if (Time.time >= nextWave && near != null && dist <= Plugin.CfgTrigger.Value && FarFromTruck(near))
                        {
                            // A positive warning time goes through Warn first; otherwise the wave
                            // is launched at once, and without a path the next one waits 10 s.
                            if (Plugin.CfgWarn.Value > 0f) SetState(State.Warn);
                            else if (LaunchWave(near)) SetState(State.Wave);
                            else nextWave = Time.time + 10f;
                        }
                        break;
                    }
                case State.Warn:
                    {
                        // The squeal is sent as an event, so every client hears it once on
                        // entering Warn.
                        if (stateImpulse) { stateImpulse = false; Event(EV_SQUEAL); }
                        Halt();
                        if (stateTime >= Plugin.CfgWarn.Value)
                        {
                            // After the warning the nearest player is picked again with 5 m of
                            // extra range. If anything fails, including LaunchWave finding no
                            // path, he returns to Lurk and the next wave waits 10 s.
                            PlayerAvatar tgt = Nearest(out float d2);
                            // The target may have walked off or toward the truck during the
                            // warning, or there is no path: stand down.
                            if (tgt != null && d2 <= Plugin.CfgTrigger.Value + 5f && FarFromTruck(tgt) && LaunchWave(tgt)) SetState(State.Wave);
                            else { nextWave = Time.time + 10f; SetState(State.Lurk); }
                        }
                        break;
                    }
                case State.Wave:
                    {
                        if (stateImpulse) { stateImpulse = false; }
                        Halt();
                        // Leaves Wave once the wave is no longer active and at least 0.5 s has
                        // passed since entering it.
                        if (!waveActive && stateTime > 0.5f)
                        {
                            SetState(State.Exposed);
                        }
                        break;
                    }
                case State.Exposed:
                    {
                        if (stateImpulse) { stateImpulse = false; }
                        Halt();
                        // While held, the timer does not run
                        if (held) stateTime -= dt;
                        // He flees either when the exposure time runs out or on the frame a player
                        // drops him.
                        if (stateTime >= Plugin.CfgExposed.Value || justDropped)
                        {
                            // The upper bound is clamped to at least the minimum. For example, min
                            // 20 and max 10 always gives 20 s.
                            nextWave = Time.time + Random.Range(Plugin.CfgIntervalMin.Value, Mathf.Max(Plugin.CfgIntervalMin.Value, Plugin.CfgIntervalMax.Value));
                            SetState(State.Flee);
                        }
                        break;
                    }
                case State.Flee:
                    {
                        // Each entry into Flee forces a new wall search and restarts the walk.
                        if (stateImpulse) { stateImpulse = false; fleePlanned = false; burrowing = false; }
                        Halt();
                        // Walks to the nearest wall at 3 m/s, then burrows (8 s cut-off).
                        if (held)
                        {
                            // Being held cancels the plan and restarts the 8 s clock, so after
                            // release he searches for a wall again from where he lands.
                            fleePlanned = false; burrowing = false;
                            stateTime = 0f;
                            break;
                        }
                        // Dropped while fleeing: he lands where he is and plans again afterwards.
                        if (Dropped)
                        {
                            // The follow target stays on the body while it settles, and the plan
                            // is made again once DropTime has passed.
                            follow.position = erb.transform.position;
                            fleePlanned = false;
                            stateTime = 0f;
                            break;
                        }
                        // The follow target starts on the body so the walk begins from where he
                        // actually is.
                        if (!fleePlanned) { PlanFlee(); fleePlanned = true; follow.position = erb.transform.position; }
                        if (!burrowing)
                        {
                            Vector3 before = follow.position;
                            // The follow target moves 3 m/s toward the target, and the body
                            // follows it.
                            follow.position = Vector3.MoveTowards(before, fleeTarget, 3f * dt);
                            Vector3 face = U.Flat(fleeTarget - before);
                            // A squared threshold of 4e-4 is 2 cm. Closer than that, he turns to
                            // face the wall instead of the direction of travel.
                            Quaternion want = face.sqrMagnitude > 4e-4f
                                ? Quaternion.LookRotation(face.normalized, Vector3.up) : Quaternion.LookRotation(fleeFace, Vector3.up);
                            transform.rotation = Quaternion.Slerp(transform.rotation, want, 1f - Mathf.Exp(-10f * dt));
                            // Both the follow target and the body must have arrived, within 5 cm
                            // and 35 cm respectively.
                            bool reached = Vector3.Distance(follow.position, fleeTarget) < 0.05f && Vector3.Distance(erb.transform.position, fleeTarget) < 0.35f;
                            if (reached || stateTime > 8f)
                            {
                                // Burrowing lasts 0.75 s here, while the sinking animation on each
                                // client takes 0.7 s from EV_BURROW.
                                burrowing = true; stateTimer = 0.75f;
                                Event(EV_BURROW);
                            }
                        }
                        else
                        {
                            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(fleeFace, Vector3.up), 1f - Mathf.Exp(-12f * dt));
                            if ((stateTimer -= dt) <= 0f)
                            {
                                // Burrowed: the agent goes to the wall spot, hidden again
                                if (NavMesh.SamplePosition(fleeTarget - Vector3.up * 0.3f, out NavMeshHit nh, 2f, -1)) enemy.NavMeshAgent.Warp(nh.position, false);
                                SetState(State.Lurk);
                            }
                        }
                        break;
                    }
            }
        }

        static bool Out(State s) => s == State.Wave || s == State.Exposed || s == State.Flee;
        /// <summary>
        /// The body is down: left to physics after a release. Dropped is true until droppedUntil,
        /// which is set for DropTime seconds after a release while out.
        /// </summary>
        bool Dropped => Time.time < droppedUntil;

        void FixedUpdate()
        {
            // Runs only on the master, only while out, only during the drop window and only while
            // nobody is holding him.
            if (!ready || !U.Master || !Out(state) || !Dropped || Held()) return;
            Rigidbody rb = erb.rb;
            if (rb == null || rb.isKinematic) return;
            // Extra gravity and damping so the dropped body settles instead of rolling away.
            rb.AddForce(Physics.gravity * 1.5f, ForceMode.Acceleration);
            // Applied per physics step: at 50 Hz, horizontal speed falls to about 13% of its value
            // and spin to about 1.5% within one second.
            Vector3 v = rb.linearVelocity;
            rb.linearVelocity = new Vector3(v.x * 0.96f, v.y, v.z * 0.96f);
            rb.angularVelocity *= 0.92f;
        }

        // Collision of the body (RatSlam forwards the EnemyRigidbody collisions
        // here): a hard enough hit while held or dropped hurts him.
        internal void Body(Collision c)
        {
            // RatSlam calls this on every client, but only the master goes further.
            if (!ready || !U.Master || !Out(state)) return;
            Rigidbody hit = c.rigidbody;
            // Static or kinematic surfaces such as walls and floors count; loose physics objects
            // do not.
            if (hit != null && !hit.isKinematic) return; // loose objects do not count
            if (c.collider.GetComponentInParent<PlayerAvatar>() != null) return; // pushed, not dropped
            bool held = Held();
            // Only impacts while held or during the drop window after a release can hurt him.
            if (!held && !Dropped) return;
            float speed = c.relativeVelocity.magnitude;
            // A dropped body loses most of its bounce on impact.
            if (!held && erb.rb != null)
            {
                // Horizontal speed is cut to 30% and any upward speed is removed, so the body
                // settles instead of bouncing.
                Vector3 rv = erb.rb.linearVelocity;
                erb.rb.linearVelocity =
                    new Vector3(rv.x * 0.3f, Mathf.Min(rv.y, 0f), rv.z * 0.3f);
            }
            // A slam speed of zero or less turns slam damage off. Hits within 0.4 s of the last
            // slam are ignored.
            if (Plugin.CfgSlamSpeed.Value <= 0f || speed < Plugin.CfgSlamSpeed.Value
                || Time.time - lastSlam < 0.4f || health == null || health.dead) return;
            lastSlam = Time.time;
            int dmg = Plugin.CfgSlamDamage.Value;
            Plugin.Log.LogInfo($"[Roi des rats] Slammed at {speed:0.0} m/s: {dmg} damage ({health.healthCurrent} HP).");
            // The hurt direction points from the first contact point toward the body, or is zero
            // when there are no contacts.
            if (dmg > 0) health.Hurt(dmg, (erb.transform.position - (c.contactCount > 0 ? c.GetContact(0).point : erb.transform.position)).normalized);
            // No squeal when the slam is the killing blow.
            if (!health.dead) Event(EV_SQUEAL);
        }

        bool Held()
        {
            // Held as long as at least one player is grabbing the body.
            return erb.physGrabObject != null && erb.physGrabObject.playerGrabbing.Count > 0;
        }

        void PlanFlee()
        {
            Vector3 feet = erb.transform.position;
            Vector3 origin = feet - Vector3.up * 0.3f;
            // Rays start from the NavMesh near his feet, or from 0.3 m below the body when no
            // NavMesh point is within 3 m.
            if (NavMesh.SamplePosition(feet, out NavMeshHit nh, 3f, -1)) origin = nh.position;
            // Nearest wall within 6 m
            float bestD = 6f;
            Vector3 best = Vector3.zero, bestN = Vector3.zero;
            // Sixteen rays, 22.5° apart, are cast 0.45 m above the floor. Each hit shortens bestD,
            // so later rays only accept closer walls and the nearest wall within 6 m wins.
            for (int i = 0; i < 16; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
                // Surfaces whose normal has a vertical part of 0.4 or more, such as floors,
                // ceilings and steep slopes, are not counted as walls.
                if (U.Raycast(origin + Vector3.up * 0.45f, dir, bestD, wallMask, out RaycastHit hit) && Mathf.Abs(hit.normal.y) < 0.4f)
                { bestD = hit.distance; best = hit.point; bestN = U.Flat(hit.normal).normalized; }
            }
            if (bestN != Vector3.zero)
            {
                // Stops 0.22 m out from the wall at body height, and faces into the wall so he
                // appears to dig into it.
                fleeTarget = new Vector3(best.x, origin.y + 0.3f, best.z) + bestN * 0.22f; // just in front of the wall
                fleeFace = -bestN;
            }
            else
            {
                // With no wall in range he burrows into the floor where he stands, keeping his
                // current facing.
                fleeTarget = origin + Vector3.up * 0.3f;
                fleeFace = U.Flat(transform.forward).normalized;
                if (fleeFace == Vector3.zero) fleeFace = Vector3.forward;
            }
            Plugin.Log.LogInfo($"[Roi des rats] Fleeing to {(bestN != Vector3.zero ? "a wall" : "the floor")} {bestD:0.0} m away.");
        }

        PlayerAvatar Nearest(out float dist)
        {
            PlayerAvatar best = null; dist = float.MaxValue;
            // Measured from the NavMeshAgent, the same point Lurk uses for its distance checks.
            Vector3 p = enemy.NavMeshAgent.transform.position;
            foreach (PlayerAvatar a in U.Players())
            {
                if (!U.Valid(a)) continue;
                float d = Vector3.Distance(a.transform.position, p);
                if (d < dist) { dist = d; best = a; }
            }
            return best;
        }

        // The wave must not launch near the truck, nor on a player inside it.
        bool FarFromTruck(PlayerAvatar p)
        {
            // All three must hold: the king at least CfgTruckSafe from the truck, the player at
            // least that far away, and the player not flagged as inside the truck.
            Vector3 tr = U.TruckPos(); float s = Plugin.CfgTruckSafe.Value;
            return Vector3.Distance(tr, enemy.NavMeshAgent.transform.position) >= s
                && Vector3.Distance(tr, p.transform.position) >= s
                && !(p.RoomVolumeCheck && p.RoomVolumeCheck.inTruck);
        }

        /// <summary>Builds the wave and sends it to everyone.</summary>
        bool LaunchWave(PlayerAvatar target)
        {
            // Works on the master. On success it sets anchor and anchorFace, clears the damage
            // tallies, raises EV_BURST and starts the wave on every client.
            Vector3 here = enemy.NavMeshAgent.transform.position;
            if (NavMesh.SamplePosition(here, out NavMeshHit nh, 2f, -1)) here = nh.position;

            // Anchor against the nearest wall within 3 m
            float wallD = 3f;
            Vector3 wallAt = Vector3.zero, wallN = Vector3.zero;
            // The same nearest-wall search as PlanFlee, limited to 3 m.
            for (int i = 0; i < 16; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
                if (U.Raycast(here + Vector3.up * 0.45f, dir, wallD, wallMask, out RaycastHit hit)
                    && Mathf.Abs(hit.normal.y) < 0.4f)
                {
                    wallD = hit.distance; wallAt = hit.point; wallN = U.Flat(hit.normal).normalized;
                }
            }
            // The anchor is 0.3 m out from the wall, facing away from it toward the room.
            if (wallN != Vector3.zero)
            {
                anchor = wallAt + wallN * 0.3f; // 30 cm in front of the wall
                anchorFace = wallN;
                // Blocked between him and the anchor: stand where he is instead.
                if (U.Blocked(here + Vector3.up * 0.45f, anchor, wallMask)) wallN = Vector3.zero;
            }
            // Without a usable wall he is exposed at his own spot, facing the target.
            if (wallN == Vector3.zero)
            {
                anchor = here + Vector3.up * 0.3f;
                anchorFace = U.Flat(target.transform.position - here).normalized;
                if (anchorFace == Vector3.zero) anchorFace = Vector3.forward;
            }

            // Path to the target: the corners carry the real obstacles, so the wave bends around them
            Vector3 goal = target.transform.position;
            // The target is moved onto the NavMesh within 2 m so the path can end there.
            if (NavMesh.SamplePosition(goal, out NavMeshHit goalHit, 2f, -1)) goal = goalHit.position;
            var path = new NavMeshPath();
            // A failed path, or one with fewer than two corners, cancels the wave; Warn then
            // returns to Lurk.
            if (!NavMesh.CalculatePath(here, goal, -1, path) || path.corners.Length < 2)
            {
                Plugin.Log.LogInfo("[Roi des rats] No path to the player: wave cancelled.");
                return false;
            }

            var corners = new List<Vector3>(path.corners);

            // Extend past the last corner when the path is shorter than the wave.
            float pathLen = 0f;
            for (int i = 1; i < corners.Count; i++) pathLen += Vector3.Distance(corners[i - 1], corners[i]);
            float waveLength = Plugin.CfgWaveLength.Value;
            // Example: a 6 m path with a 10 m wave length is extended 4 m beyond the last corner
            // along the last segment's flat direction. A NavMesh raycast clips it at the first
            // edge, and the extension is kept only if it is longer than 0.5 m.
            if (pathLen < waveLength)
            {
                Vector3 cEnd = corners[corners.Count - 1];
                Vector3 cDir = U.Flat(cEnd - corners[corners.Count - 2]).normalized;
                if (cDir != Vector3.zero)
                {
                    Vector3 extension = cEnd + cDir * (waveLength - pathLen);
                    if (NavMesh.Raycast(cEnd, extension, out var extensionHit, -1)) extension = extensionHit.position;
                    if (Vector3.Distance(cEnd, extension) > 0.5f) corners.Add(extension);
                }
            }

            // Resample the path every 0.5 m, up to the wave length.
            var pts = new List<Vector3>();
            pts.Add(corners[0]);
            // consumed carries the part of a segment left over after its last point into the next
            // segment. Example: with segments of 1.2 m and 2 m, points land at 0.5 and 1.0 m,
            // consumed becomes 0.2, and the next point falls 0.3 m into the second segment, at 1.5
            // m overall.
            float traveled = 0f, seg = 0.5f, consumed = 0f;
            for (int cur = 1; cur < corners.Count && traveled < waveLength; cur++)
            {
                Vector3 a = corners[cur - 1], b = corners[cur];
                float segLen = Vector3.Distance(a, b);
                float onto = seg - consumed;
                // traveled grows by 0.5 for each added point and stops before exceeding the wave
                // length, so there are at most waveLength / 0.5 + 1 points.
                for (; onto <= segLen && traveled + seg <= waveLength; traveled += seg, onto += seg)
                    pts.Add(Vector3.Lerp(a, b, onto / segLen));
                consumed = segLen - (onto - seg);
            }
            // Fewer than three points means the path is under 1 m, and no wave is launched.
            if (pts.Count < 3) return false;

            Plugin.Log.LogInfo($"[Roi des rats] Wave towards {target.playerName}: {(pts.Count - 1) * 0.5f:0} m.");
            dmgDone.Clear();
            dmgAcc.Clear();
            Event(EV_BURST);

            // Packs the points as x, y, z triples in one float array to send them in one RPC.
            var flat = new float[pts.Count * 3];
            for (int i = 0; i < pts.Count; i++)
            {
                flat[i * 3] = pts[i].x;
                flat[i * 3 + 1] = pts[i].y;
                flat[i * 3 + 2] = pts[i].z;
            }
            // Without multiplayer the RPC method is called directly, with a default
            // PhotonMessageInfo.
            if (U.MP) photonView.RPC("RatWaveRPC", RpcTarget.All, new object[] { flat });
            else RatWaveRPC(flat);
            return true;
        }

        void WaveDamage(float dt)
        {
            // Damage builds up in a per-player accumulator. Example at 12 HP/s and 60 fps: 0.2 per
            // frame reaches 2.6 after 13 frames and deals 3 HP. A player who leaves the wave keeps
            // their accumulator until the next wave.
            if (!waveActive) return;
            float dps = Plugin.CfgDps.Value;
            float cap = Plugin.CfgDamageCap.Value;
            foreach (PlayerAvatar a in U.Players())
            {
                if (!U.Valid(a) || !Inside(a.transform.position)) continue;
                int id = U.Id(a);
                float done = dmgDone.TryGetValue(id, out float d) ? d : 0f;
                // Players who have reached the per-wave cap take no more damage from this wave.
                if (done >= cap) continue;
                float acc = (dmgAcc.TryGetValue(id, out float ac) ? ac : 0f) + dps * dt;
                // Damage is dealt in chunks of at least 2.5 HP, up to the cap
                if (acc >= 2.5f || done + acc >= cap)
                {
                    // Near the cap, the chunk is trimmed. With cap 20 and 18 already dealt, at
                    // most 2 HP is dealt; the accumulator then resets to zero, rounding remainder
                    // included.
                    int hp = Mathf.Min(Mathf.RoundToInt(acc), Mathf.RoundToInt(cap - done));
                    if (hp > 0)
                    {
                        U.Hurt(a, hp, enemy);
                        done += hp;
                    }
                    acc = 0f;
                }
                dmgAcc[id] = acc;
                dmgDone[id] = done;
            }
        }

        void Roam(float dt)
        {
            // A new roam point is chosen every 25 s, or once he is within 1.5 m of the current
            // one.
            if ((roamTimer -= dt) <= 0f || U.Flat(roamPoint - enemy.NavMeshAgent.transform.position).magnitude < 1.5f)
            {
                roamTimer = 25f;
                List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
                if (points != null && points.Count > 0)
                {
                    LevelPoint lp = points[Random.Range(0, points.Count)];
                    // Truck points are skipped; the previous target then stays until the next
                    // pick.
                    if (lp && !lp.Truck) roamPoint = lp.transform.position;
                }
            }
            GoTo(roamPoint, dt);
        }

        void GoTo(Vector3 p, float dt)
        {
            // The destination is refreshed at most every 0.5 s, after moving it onto the NavMesh
            // within 2 m.
            if ((pathTimer -= dt) <= 0f)
            {
                pathTimer = 0.5f;
                if (NavMesh.SamplePosition(p, out NavMeshHit nh, 2f, -1)) p = nh.position;
                enemy.NavMeshAgent.SetDestination(p);
            }
            // The speed override is applied every frame while moving.
            enemy.NavMeshAgent.OverrideAgent(Plugin.CfgHiddenSpeed.Value, 8f, 0.6f);
        }

        void Halt()
        {
            // Called every frame in the states where he stands still.
            enemy.NavMeshAgent.Stop(0.2f);
        }

        [PunRPC]
        void RatWaveRPC(float[] flat, PhotonMessageInfo info = default)
        {
            // Rejects calls that Photon does not report as coming from the master, and arrays too
            // short to hold two points.
            if (!SemiFunc.MasterOnlyRPC(info) || flat == null || flat.Length < 6) return;
            var pts = new Vector3[flat.Length / 3];
            for (int i = 0; i < pts.Length; i++)
                pts[i] = new Vector3(flat[i * 3], flat[i * 3 + 1], flat[i * 3 + 2]);
            wavePts = pts;
            waveDist = new float[pts.Length];
            // Example: three points 0.5 m apart give waveDist [0, 0.5, 1.0] and waveTotal 1.0.
            for (int i = 1; i < pts.Length; i++)
                waveDist[i] = waveDist[i - 1] + Vector3.Distance(pts[i - 1], pts[i]);
            waveTotal = waveDist[pts.Length - 1];
            // Each receiver starts the wave clock when the RPC arrives, so the head position on
            // each client is based on its own local time.
            waveStart = Time.time;
            waveActive = true;
            EnsureRats();
        }

        void EnsureRats()
        {
            // The pool only grows up to CfgRats and never shrinks. The offset arrays always have
            // the current count, and WaveTick uses the smaller of the two sizes.
            int n = Plugin.CfgRats.Value;
            if (!ratRoot)
            {
                ratRoot = new GameObject("Rat Wave");
                rats.Clear();
            }
            ratRoot.SetActive(true);
            // Without the rat mesh, no props are made.
            if (PrefabBuilder.RatPart.Mesh == null) return;
            while (rats.Count < n)
            {
                GameObject rat = Kit.Prop("Rat", PrefabBuilder.RatPart, Vector3.zero, Quaternion.identity, Random.Range(0.85f, 1.2f));
                rat.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
                rat.transform.SetParent(ratRoot.transform, true);
                rat.SetActive(false);
                rats.Add(rat.transform);
            }
            ratOff = new float[n];
            ratLat = new float[n];
            ratSeed = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Raising a value between 0 and 1 to the power 0.8 pushes offsets back. A random
                // 0.5 gives 0.574, or 2.3 m behind the head.
                ratOff[i] = Mathf.Pow(Random.value, 0.8f) * WaveDepth;
                // The spread narrows toward the tail. With a 2 m width, rats at the head sit
                // within ±1 m of the path and rats 4 m back within ±0.6 m.
                ratLat[i] = (Random.value - 0.5f) * Plugin.CfgWaveWidth.Value * (1f - 0.4f * ratOff[i] / WaveDepth);
                ratSeed[i] = Random.value * 100f;
            }
        }

        // Distance of the wave head along the path
        float Head => (Time.time - waveStart) * Plugin.CfgWaveSpeed.Value;

        /// <summary>
        /// Clamps s to the path, walks to the first point whose cumulative distance reaches s, and
        /// interpolates. With waveDist [0, 0.5, 1.0] and s = 0.7, it picks segment 2 at 40%. The
        /// tangent is the unit direction of that segment.
        /// </summary>
        Vector3 PointAt(float s, out Vector3 tangent)
        {
            tangent = Vector3.forward;
            if (wavePts == null) return Vector3.zero;
            s = Mathf.Clamp(s, 0f, waveTotal);
            int i = 1;
            while (i < waveDist.Length - 1 && waveDist[i] < s) i++;
            float len = Mathf.Max(0.0001f, waveDist[i] - waveDist[i - 1]);
            tangent = (wavePts[i] - wavePts[i - 1]) / len;
            return Vector3.Lerp(wavePts[i - 1], wavePts[i], (s - waveDist[i - 1]) / len);
        }

        bool Inside(Vector3 feet)
        {
            // Samples the band from the tail to the head every 0.25 m. Example: with a 2 m width,
            // feet count as inside within 1.35 m horizontally and 1.3 m vertically of any sample.
            if (!waveActive || wavePts == null) return false;
            float head = Head;
            float tail = head - WaveDepth;
            float half = Plugin.CfgWaveWidth.Value * 0.5f + 0.35f;
            for (float s = Mathf.Max(0f, tail); s <= Mathf.Min(head, waveTotal); s += 0.25f)
            {
                Vector3 p = PointAt(s, out _);
                if (Mathf.Abs(feet.y - p.y) < 1.3f && U.Flat(feet - p).magnitude < half) return true;
            }
            return false;
        }

        void WaveTick(float dt)
        {
            // Keeps the scurry loop off between waves.
            if (!waveActive)
            {
                Snd.PlayLoop(scurry, false, 0.2f, 0.6f, 1f, 1f);
                return;
            }
            float head = Head;
            // The wave ends when its tail passes the end. Example: a 10 m path with a 4 m depth
            // ends at head 14 m, which takes 2.8 s at 5 m/s.
            if (head - WaveDepth > waveTotal)
            {
                waveActive = false;
                foreach (Transform r in rats)
                    if (r) r.gameObject.SetActive(false);
                Snd.PlayLoop(scurry, false, 0.2f, 0.6f, 1f, 1f);
                return;
            }

            // The sound follows a point 1.6 m behind the head, in the thick of the rats.
            Vector3 soundAt = PointAt(Mathf.Clamp(head - 1.6f, 0f, waveTotal), out _);
            scurrySrc.transform.position = soundAt + Vector3.up * 0.2f;
            Snd.PlayLoop(scurry, true, 0.2f, 0.6f, 1f, 1f);

            int count = Mathf.Min(rats.Count, ratOff != null ? ratOff.Length : 0);
            for (int i = 0; i < count; i++)
            {
                Transform r = rats[i];
                if (!r) continue;
                // Each rat drifts ±0.25 m along the path. Rats whose position falls before the
                // start or past the end are hidden.
                float s = head - ratOff[i] + Mathf.Sin(t * 3f + ratSeed[i]) * 0.25f;
                bool on = s >= 0f && s <= waveTotal;
                if (r.gameObject.activeSelf != on) r.gameObject.SetActive(on);
                if (!on) continue;
                Vector3 p = PointAt(s, out Vector3 tan);
                Vector3 fwd = U.Flat(tan).normalized;
                if (fwd == Vector3.zero) fwd = Vector3.forward;
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                float lat = ratLat[i] + Mathf.Sin(t * 5f + ratSeed[i] * 1.7f) * 0.12f;
                // Every fifth rat rides an extra 9 cm higher on top of the 5 cm hop.
                float hop = Mathf.Abs(Mathf.Sin(t * 16f + ratSeed[i])) * 0.05f + (i % 5 == 0 ? 0.09f : 0f);
                r.position = p + side * lat + Vector3.up * (0.02f + hop);
                r.rotation = Quaternion.LookRotation(fwd, Vector3.up)
                    * Quaternion.Euler(-6f * Mathf.Sin(t * 16f + ratSeed[i]), 18f * Mathf.Sin(t * 7f + ratSeed[i]), 0f);
            }

            // The local player is slowed down inside the wave
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            // Each client slows only its own local player; the damage comes separately from the
            // master.
            if (U.Valid(local) && Inside(local.transform.position) && PlayerController.instance)
                PlayerController.instance.OverrideSpeed(Plugin.CfgSlow.Value, 0.2f, -1f);

            // Every 0.12 to 0.3 s, a random rat squeaks if it is currently visible.
            if ((squeakTimer -= dt) <= 0f && count > 0)
            {
                squeakTimer = Random.Range(0.12f, 0.3f);
                Transform r = rats[Random.Range(0, count)];
                if (r && r.gameObject.activeSelf)
                    Snd.Play(Sounds.Squeak, r.position, 0.7f, Random.Range(0.85f, 1.3f));
            }
        }

        void Ambience(float dt)
        {
            // Runs on every client with local timers: rapid squeaks during Warn, and squeaks or
            // scratching every 5 to 12 s while lurking.
            if (state != State.Lurk && state != State.Warn) return;
            if ((scratchTimer -= dt) > 0f) return;
            scratchTimer = state == State.Warn ? Random.Range(0.25f, 0.5f) : Random.Range(5f, 12f);
            Vector3 at = erb.transform.position;
            if (state == State.Warn || Random.value < 0.5f)
            {
                Snd.Play(Sounds.Squeak, at, state == State.Warn ? 0.8f : 0.45f, Random.Range(0.9f, 1.3f));
                return;
            }
            Snd.Play(Sounds.Scratch, at, 0.5f, 1f);
        }

        void SetState(State s)
        {
            // Entering the current state again does nothing, which is why OnSpawn resets Spawn by
            // hand.
            if (s == state) return;
            ApplyState(s);
            SyncState();
        }

        void SyncState()
        {
            // Only the others receive it, since the master has already applied the state.
            if (U.MP) photonView.RPC("RatKingStateRPC", RpcTarget.Others, new object[] { (int)state });
        }

        [PunRPC]
        void RatKingStateRPC(int s, PhotonMessageInfo info = default)
        {
            // Only state messages reported as coming from the master are applied.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            if (s != (int)state) ApplyState((State)s);
        }

        void ApplyState(State s)
        {
            // Every state change resets both timers and raises stateImpulse, so the new state's
            // entry block runs on its next master tick.
            State previous = state;
            state = s;
            stateImpulse = true;
            stateTimer = 0f;
            stateTime = 0f;
            if (U.Master) Plugin.Log.LogInfo($"[Roi des rats] {previous} -> {s}");
            // Tiny collider while hidden
            bool outside = Out(s);
            if (capsule)
            {
                // Full size while out, and a near-point capsule while hidden in the walls.
                capsule.radius = outside ? 0.3f : 0.02f;
                capsule.height = outside ? 0.62f : 0.05f;
            }
            if (s != State.Flee) burrowStart = -1f;
            if (s == State.Flee) Snd.Play(Sounds.Squeak, erb.transform.position, 0.8f, Random.Range(0.9f, 1.2f));
            // Scratching marks the end of a burrow, when Lurk follows Flee.
            if (s == State.Lurk && previous == State.Flee) Snd.Play(Sounds.Scratch, erb.transform.position, 0.8f, 0.8f);
        }

        void Event(int ev)
        {
            // Sent to All so the master plays the event too; in single player it is called
            // directly.
            if (U.MP)
            {
                photonView.RPC("RatKingEventRPC", RpcTarget.All, new object[] { ev });
                return;
            }
            RatKingEventRPC(ev);
        }

        [PunRPC]
        void RatKingEventRPC(int ev, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Vector3 at = erb.transform.position;
            switch (ev)
            {
                case EV_SQUEAL:
                    Snd.Play(Sounds.Squeal, at, 1f, 1f);
                    break;
                case EV_BURST:
                    // The burst plays at the wave anchor once LaunchWave has set one, and at the
                    // body otherwise.
                    Snd.Play(Sounds.Burst, anchor != Vector3.zero ? anchor : at, 1f, 1f);
                    U.Shake(at, 3f, 0.3f, 2f, 10f);
                    break;
                case EV_BURROW:
                    // Sets the burrow start time on every client, which starts the sinking
                    // animation in LateUpdate.
                    burrowStart = Time.time;
                    Snd.Play(Sounds.Scratch, at, 1f, 1.1f);
                    break;
            }
        }

        void OnSpawn()
        {
            // Every client drops any running wave on spawn; only the master goes on to place him.
            waveActive = false;
            if (!U.Master) return;
            // A pending DebugBring placement is used once and then cleared.
            bool placed = Time.time < SkipTeleportUntil;
            if (placed) SkipTeleportUntil = 0f;
            // Tries a quiet point first, then the game's normal enemy spawn. If both fail, the
            // state is left as it is.
            if (!placed && Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out Vector3 quiet))
            {
                enemy.EnemyTeleported(quiet);
                placed = true;
            }
            if (!placed) placed = SemiFunc.EnemySpawn(enemy);
            if (!placed) return;
            Plugin.Log.LogInfo("[Roi des rats] Spawned (hidden in the walls) at " + erb.transform.position);
            // Already in Spawn, SetState would do nothing, so the entry is restarted by hand and
            // sent to the other clients.
            if (state == State.Spawn)
            {
                stateImpulse = true;
                stateTimer = 0f;
                stateTime = 0f;
                SyncState();
                return;
            }
            SetState(State.Spawn);
        }

        /// <summary>
        /// Spawns the parent when needed. SkipTeleportUntil makes the OnSpawn triggered within the
        /// next 5 s keep this position.
        /// </summary>
        internal void DebugBring(Vector3 pos)
        {
            EnemyParent parent = enemy.EnemyParent;
            if (parent && !parent.Spawned)
            {
                SkipTeleportUntil = Time.time + 5f;
                parent.Spawn();
            }
            enemy.EnemyTeleported(pos);
            SetState(State.Spawn);
            nextWave = Time.time + 3f;
            // Clearing stateImpulse skips the Spawn entry block, so the 3 s wave delay is kept
            // instead of CfgFirst, and the 1 s pause still applies.
            stateImpulse = false;
            stateTimer = 1f;
        }

        void OnHurt()
        {
            // Plays at the body's position whenever EnemyHealth reports damage.
            Snd.Play(Sounds.Hurt, erb.transform.position, 0.9f, 1f);
        }

        void OnDeath()
        {
            Vector3 at = erb.transform.position;
            Snd.Play(Sounds.Death, at, 1f, 1f);
            if (particles)
            {
                particles.position = at;
                foreach (ParticleSystem ps in particles.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Play(true);
            }
            // Sound and particles play wherever this runs; only the master despawns the enemy.
            if (U.Master) enemy.EnemyParent.Despawn();
        }
    }
}
