/*
 * This code sets up the rat-king enemy in two parts. OrbRescue is added once per enemy through
 * Attach. It owns a transform that it puts in the enemy's custom valuable spawn slot, but only if
 * the slot is empty. On the master client or in singleplayer it moves that transform with the rat
 * each frame, and every 0.1 s it samples the NavMesh to remember the last floor and to notice a
 * pit. PrefabBuilder.Build makes the enemy shell and sets its timings, health, grab and movement
 * tuning, collider, materials, model, sound source and AI, then returns the prefab.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace RoiDesRats
{
    // Gives a rat enemy a valuable spawn point of its own. While the rat lives, the point
    // follows it. Once the rat hangs over a pit, the point moves to the last floor it stood on,
    // a step in from the edge, so the valuable dropped on death lands on a floor.
    class OrbRescue : MonoBehaviour
    {
        /// <summary>
        /// Seconds between floor checks; the spot itself still moves every frame.
        /// </summary>
        const float CheckEvery = 0.1f;
        /// <summary>
        /// Added above the rescue point, and also the largest height gap AwayFromEdge accepts
        /// between an edge-side sample and the safe floor.
        /// </summary>
        const float SpotHeight = 0.6f;

        Enemy enemy;
        Transform spot; // one object, created once, destroyed with the rat
        /// <summary>
        /// Last NavMesh point found under the rat; meaningful only while haveSafe is true.
        /// </summary>
        Vector3 safeFloor;
        /// <summary>
        /// Set only when overVoid turns true, then held fixed while it stays true.
        /// </summary>
        Vector3 rescue;
        /// <summary>
        /// warned keeps the log about a foreign spawn transform to one line per component.
        /// </summary>
        bool haveSafe, overVoid, warned;
        /// <summary>
        /// Counts down by frame time; at zero or below the floor check runs, so the first
        /// LateUpdate after OnEnable checks at once.
        /// </summary>
        float timer;

        internal static void Attach(Enemy e)
        {
            // A null enemy or an existing component adds nothing, so an enemy never gets a second
            // one.
            if (!e || e.GetComponent<OrbRescue>())
                return;
            e.gameObject.AddComponent<OrbRescue>().enemy = e;
        }

        // The transform that stands for where the rat is now.
        Transform Body
        {
            get
            {
                if (enemy.CenterTransform)
                    return enemy.CenterTransform;
                if (enemy.HasRigidbody && enemy.Rigidbody)
                    return enemy.Rigidbody.transform;
                return enemy.transform;
            }
        }

        void OnEnable()
        {
            // Clears state from an earlier activation, so an old safe floor cannot mark a fresh
            // rat as over a pit.
            haveSafe = false;
            overVoid = false;
            timer = 0f;
        }

        // Reports where the orb of a rat killed over a pit appears.
        void OnDisable()
        {
            // LateUpdate stops at death, so overVoid still holds the result of the last check
            // before the rat died.
            if (overVoid && enemy && enemy.HasHealth && enemy.Health && enemy.Health.dead
                && SemiFunc.IsMasterClientOrSingleplayer())
                Plugin.Log.LogInfo(
                    $"[Roi des rats] Killed over a pit: its orb appears on the edge, at {rescue.ToString("F1")}");
        }

        void OnDestroy()
        {
            // Clears the slot only if it still holds this spot, so a transform set elsewhere is
            // kept.
            if (enemy && spot && enemy.CustomValuableSpawnTransform == spot)
                enemy.CustomValuableSpawnTransform = null;
            if (spot)
                Destroy(spot.gameObject);
        }

        void LateUpdate()
        {
            if (!enemy || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // The spot stops moving once the rat is dead.
            if (enemy.HasHealth && enemy.Health && enemy.Health.dead) return;

            if (!spot)
                spot = new GameObject("Roi des rats orb spot").transform;

            // While another transform holds the slot, this method returns here every frame and the
            // spot never moves.
            if (enemy.CustomValuableSpawnTransform != spot)
            {
                if (enemy.CustomValuableSpawnTransform && !warned)
                {
                    warned = true;
                    // Whatever else set the spawn transform keeps it.
                    Plugin.Log.LogInfo(
                        "[Roi des rats] Orb spot already set by something else: left alone.");
                }
                if (enemy.CustomValuableSpawnTransform)
                    return;
                enemy.CustomValuableSpawnTransform = spot;
            }

            var p = Body.position;
            if ((timer -= Time.deltaTime) <= 0f)
            {
                timer = CheckEvery;
                // Kept to catch the moment overVoid turns from false to true.
                bool was = overVoid;
                // Example: last floor at y 2.0 and no floor found under the rat; at y 3.0 overVoid
                // is true (3.0 < 3.5), at y 4.0 it is false.
                if (OverFloor(p, out var floor))
                {
                    safeFloor = floor;
                    haveSafe = true;
                    overVoid = false;
                }
                else
                {
                    // Over a pit only if it has not yet dropped far below the last safe floor.
                    overVoid = haveSafe && p.y < safeFloor.y + 1.5f;
                }
                // The rescue point is worked out only on entering a pit, not on every check while
                // the rat stays over it.
                if (overVoid && !was)
                    rescue = AwayFromEdge(safeFloor) + Vector3.up * SpotHeight;
            }

            // Over a pit: the rescue point by the edge; otherwise the rat itself.
            spot.position = overVoid ? rescue : p;
        }

        // A point a step in from the nearest edge, on a floor level with the given one;
        // the given point if there is none.
        static Vector3 AwayFromEdge(Vector3 f)
        {
            // With no edge within 1.2 m of the floor point, the floor point itself is used.
            if (!NavMesh.FindClosestEdge(f, out var edge, NavMesh.AllAreas)
                || edge.distance > 1.2f)
                return f; // no edge nearby
            var n = edge.normal;
            // The normal is flattened so the step is horizontal; a normal shorter than 0.1 m once
            // flattened gives no direction.
            n.y = 0f;
            if (n.sqrMagnitude < 0.01f)
                return f;
            n.Normalize();
            // Tries 1.2 m along the normal, then 1.2 m against it. A sample counts only if it lies
            // within 0.5 m of the NavMesh, within SpotHeight of f in height, and more than 0.9 m
            // from the edge.
            foreach (float sign in new float[] { 1f, -1f })
            {
                if (NavMesh.SamplePosition(edge.position + n * (1.2f * sign), out var into, 0.5f,
                    NavMesh.AllAreas)
                    && Mathf.Abs(into.position.y - f.y) < SpotHeight
                    && (into.position - edge.position).magnitude > 0.9f)
                    return into.position;
            }
            return f;
        }

        // Whether a NavMesh floor lies close under a point, and where.
        static bool OverFloor(Vector3 p, out Vector3 floor)
        {
            floor = p;
            if (!NavMesh.SamplePosition(p, out var hit, 2.5f, NavMesh.AllAreas))
                return false;
            var d = hit.position - p;
            // Rejects a hit more than 0.75 m away sideways, more than 0.5 m above, or more than
            // 2.5 m below. Example: rat at (0,3,0), hit at (0.2,1,0): 0.2 m sideways and 2 m
            // below, so it is accepted.
            if (new Vector2(d.x, d.z).magnitude > 0.75f || d.y > 0.5f || d.y < -2.5f)
                return false;
            floor = hit.position;
            return true;
        }
    }

    // Builds the Roi des rats enemy prefab from the embedded rat meshes.
    internal static class PrefabBuilder
    {
        /// <summary>
        /// Indices into Kit.Materials, in the order Build fills that array: Fur, Skin, Eye, Knot,
        /// Tooth, Gold.
        /// </summary>
        internal const int M_FUR = 0, M_SKIN = 1, M_EYE = 2, M_KNOT = 3, M_TOOTH = 4, M_GOLD = 5;
        /// <summary>
        /// Null until Build runs; then it holds the part stored under "rat".
        /// </summary>
        internal static Part RatPart;

        public static GameObject Build()
        {
            var ratShell = Shell.Make("Roi des rats");
            CollectSounds();

            // Five to seven minutes in a level, then one to two minutes away.
            ratShell.Parent.SpawnedTimeMin = 300f;
            ratShell.Parent.SpawnedTimeMax = 420f;
            ratShell.Parent.DespawnedTimeMin = 60f;
            ratShell.Parent.DespawnedTimeMax = 120f;

            ratShell.Enemy.Type = EnemyType.Medium;
            // The config value is read once here, so later changes do not touch a prefab that is
            // already built.
            ratShell.Health.health = Plugin.CfgHealth.Value;
            ratShell.Health.objectHurtStun = false;

            ratShell.Erb.gravity = false;
            // A grab does not stun it; with a hold time set, it breaks free after that time.
            ratShell.Erb.grabStun = false;
            // A hold time of zero or less leaves the shell's own grab settings as they are.
            if (Plugin.CfgHoldTime.Value > 0f)
            {
                var free = ScriptableObject.CreateInstance<GrabForce>();
                free.amount = 0f;           // nobody wins a tug of war over a rat
                ratShell.Erb.grabForceNeeded = free;
                // A grab takes hold after 0.1 s; grabTimeMax takes its value from the hold-time
                // setting.
                ratShell.Erb.grabTimeNeeded = 0.1f;
                ratShell.Erb.grabTimeMax = Plugin.CfgHoldTime.Value;
            }
            ratShell.Erb.positionSpeedIdle = 6f;
            ratShell.Erb.positionSpeedChase = 6f;
            ratShell.Erb.distanceWarpIdle = 3f;
            ratShell.Erb.distanceWarpChase = 3f;
            // Slow turning, so a grabbed rat is hard to whirl around.
            ratShell.Erb.rotationSpeedIdle = 0.6f;
            ratShell.Erb.rotationSpeedChase = 0.6f;

            ratShell.Capsule.direction = 1;          // long axis = y
            ratShell.Capsule.radius = 0.02f;
            ratShell.Capsule.height = 0.05f;
            ratShell.Capsule.center = Vector3.zero;

            ratShell.ParticleColors(new Color(0.35f, 0.27f, 0.22f), new Color(0.55f, 0.08f, 0.08f));

            var meshes = Kit.LoadMeshes(Resource.Embedded("RoiDesRats.rats.mesh"));

            Kit.Materials = new[]
            {
                Kit.Mat("Fur", 0.15f, 0f, Color.black, 1f),
                Kit.Mat("Skin", 0.5f, 0f, Color.black, 1f),
                // glowing red eyes
                Kit.Mat("Eye", 0.8f, 0f, new Color(2.5f, 0.5f, 0.4f), 1f),
                Kit.Mat("Knot", 0.4f, 0f, Color.black, 1f),
                Kit.Mat("Tooth", 0.6f, 0f, Color.black, 1f),
                // smooth, bright and metallic
                Kit.Mat("Gold", 0.8f, 0.9f, Color.black, 1f)
            };

            var model = new GameObject("RatKingModel").transform;
            model.SetParent(ratShell.Visuals, false);
            // Lowered 30 cm within the visuals.
            model.localPosition = new Vector3(0f, -0.30f, 0f);
            var parts = new Dictionary<string, Part>();
            Kit.Build(model, meshes, parts);
            // Throws KeyNotFoundException if Kit.Build stored no "rat" part, and Build stops
            // there.
            RatPart = parts["rat"];
            ratShell.Health.meshParent = model; // it flashes when hurt

            if (ratShell.VisionT)
            {
                ratShell.VisionT.localPosition = new Vector3(0f, 0f, 0.2f);
                ratShell.VisionT.localRotation = Quaternion.identity;
            }

            Snd.Source(model, "King Squeaks", 1.5f, 14f);

            // The AI lives on the controller.
            ratShell.Controller.gameObject.AddComponent<RatKingAI>();

            return ratShell.Prefab;
        }

        static void CollectSounds()
        {
            try
            {
                // If a Make call throws, the calls after it do not run; the error is logged and
                // Build goes on.
                Sounds.Squeak = Snd.Make("Squeak", 0.6f, 1f, 0.2f, "squeak_1", "squeak_2", "squeak_3", "squeak_4");
                Sounds.Squeal = Snd.Make("Squeal", 1f, 1f, 0f, "warning");
                Sounds.Scratch = Snd.Make("Scratch", 0.55f, 1f, 0.15f, "scratch_1", "scratch_2");
                Sounds.Scurry = Snd.Make("Scurry", 0.9f, 1f, 0f, "scurry");
                Sounds.KingLoop = Snd.Make("KingLoop", 0.6f, 1f, 0f, "king");
                Sounds.Hurt = Snd.Make("Hurt", 0.9f, 1f, 0.15f, "hurt");
                Sounds.Death = Snd.Make("Death", 1f, 1f, 0f, "death");
                Sounds.Burst = Snd.Make("Burst", 1f, 1f, 0.05f, "burst");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not prepare sounds: " + e.Message);
            }
        }
    }
}
