/*
 * Builds the Rat King prefab from the shell Shell.Make returns. It first prepares the sounds, then
 * sets spawn timing, health from the config and rigidbody tuning. It then loads the embedded
 * meshes with five shared materials, hangs the model under the shell's visuals and records the
 * detached rat part. Last, it adds the king's squeak source and the RatKingAI on the controller.
 */
using UnityEngine;

namespace RoiDesRats;

// Builds the Rat King enemy prefab: body, meshes, materials and sounds.
static class PrefabBuilder
{
    // One material per texture, shared by every instance of the mesh.
    internal const int M_FUR = 0, M_SKIN = 1, M_EYE = 2, M_KNOT = 3, M_TOOTH = 4;

    /// <summary>
    /// The built part named by ModelLayout.Detached[0]; if the build produced no part of that name,
    /// the lookup throws and Awake logs the failure.
    /// </summary>
    internal static Part RatPart;

    public static GameObject Build()
    {
        var s = Shell.Make("Roi des rats");
        CollectSounds();
        s.Parent.SpawnedTimeMin = 300f; s.Parent.SpawnedTimeMax = 420f;
        s.Parent.DespawnedTimeMin = 60f; s.Parent.DespawnedTimeMax = 120f;
        s.Enemy.Type = EnemyType.Medium;
        // Health is copied from the config once, here, so changing it needs a restart.
        s.Health.health = Plugin.CfgHealth.Value; s.Health.objectHurtStun = false;

        s.Erb.gravity = false; s.Erb.grabStun = false;
        s.Erb.positionSpeedIdle = 6f; s.Erb.positionSpeedChase = 6f;
        s.Erb.distanceWarpIdle = 3f; s.Erb.distanceWarpChase = 3f;
        s.Erb.rotationSpeedIdle = 0.6f; s.Erb.rotationSpeedChase = 0.6f;

        s.Capsule.direction = 1;
        s.Capsule.radius = 0.02f; s.Capsule.height = 0.05f; s.Capsule.center = Vector3.zero;

        s.ParticleColors(new Color(0.35f, 0.27f, 0.22f), new Color(0.55f, 0.08f, 0.08f));

        var meshes = Kit.LoadMeshes(Resource.Embedded("RoiDesRats.rats.mesh"));
        // Filled through the M_ indices before Kit.Build is called.
        Kit.Materials = new Material[5];
        Kit.Materials[M_FUR] = Kit.Mat("Fur", 0.15f, 0f, Color.black, 1f);
        Kit.Materials[M_SKIN] = Kit.Mat("Skin", 0.5f, 0f, Color.black, 1f);
        Kit.Materials[M_EYE] = Kit.Mat("Eye", 0.8f, 0f, new Color(2.5f, 0.5f, 0.4f), 1f);
        Kit.Materials[M_KNOT] = Kit.Mat("Knot", 0.4f, 0f, Color.black, 1f);
        Kit.Materials[M_TOOTH] = Kit.Mat("Tooth", 0.6f, 0f, Color.black, 1f);

        var root = new GameObject("RatKingModel").transform;
        root.SetParent(s.Visuals, false);
        // The model root sits 0.3 m below the visuals origin.
        root.localPosition = new Vector3(0f, -0.3f, 0f);
        var built = new System.Collections.Generic.Dictionary<string, Part>();
        Kit.Build(root, meshes, built);
        // Kit.Build fills the dictionary keyed by part name.
        RatPart = built[ModelLayout.Detached[0]];
        s.Health.meshParent = root;
        if (s.VisionT) { s.VisionT.localPosition = new Vector3(0f, 0f, 0.2f); s.VisionT.localRotation = Quaternion.identity; }

        // Squeak loop of the king.
        Snd.Source(root, "King Squeaks", 1.5f, 14f);

        s.Controller.gameObject.AddComponent<RatKingAI>();
        return s.Prefab;
    }

    /// <summary>
    /// A throw here only logs a warning, so the build goes on; any sound after the one that failed
    /// is left unmade.
    /// </summary>
    static void CollectSounds()
    {
        try
        {
            Sounds.Squeak = Snd.Make("Squeak", 0.6f, 1f, 0.2f, "squeak_1", "squeak_2", "squeak_3", "squeak_4");
            Sounds.Squeal = Snd.Make("Squeal", 1f, 1f, 0f, "warning");
            Sounds.Scratch = Snd.Make("Scratch", 0.55f, 1f, 0.15f, "scratch_1", "scratch_2");
            Sounds.Scurry = Snd.Make("Scurry", 0.9f, 1f, 0f, "scurry");
            Sounds.KingLoop = Snd.Make("KingLoop", 0.6f, 1f, 0f, "king");
            Sounds.Hurt = Snd.Make("Hurt", 0.9f, 1f, 0.15f, "hurt");
            Sounds.Death = Snd.Make("Death", 1f, 1f, 0f, "death");
            Sounds.Burst = Snd.Make("Burst", 1f, 1f, 0.05f, "burst");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Could not prepare sounds: " + e.Message);
        }
    }
}
