// Example host: plays the mod loader's part (find the plug-in, check its hard dependency, give it a
// config folder, add it to a GameObject) and the game's (a generated level with one local player),
// then steps frames. It adds no behaviour and sets no setting of the plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public static class Host
{
    // What the loader counts as installed: the REPOLib stand-in.
    static readonly string[] Present = { "REPOLib" };

    public static BaseUnityPlugin LoadPlugin(string configFolder)
    {
        var assembly = Assembly.Load(new AssemblyName("RoiDesRats"));
        var type = assembly.GetTypes().First(t => t.IsDefined(typeof(BepInPlugin)));
        var info = type.GetCustomAttribute<BepInPlugin>();
        foreach (var dep in type.GetCustomAttributes<BepInDependency>())
            if (dep.Flags == BepInDependency.DependencyFlags.HardDependency && !Present.Contains(dep.DependencyGUID))
                throw new InvalidOperationException($"{info.Name} needs {dep.DependencyGUID}, which is missing.");
        Paths.ConfigPath = configFolder;
        return (BaseUnityPlugin)new GameObject(info.Name).AddComponent(type);
    }

    // Walkable floors (x0, z0, x1, z1): a room, a bridge over a pit to a north room, a corridor to the truck.
    public static readonly float[][] Floors = { new[] { -10f, -10f, 10f, 10f }, new[] { -1f, 10f, 1f, 13f }, new[] { -10f, 13f, 10f, 25f }, new[] { 10f, -2f, 40f, 2f }, new[] { 40f, -5f, 50f, 5f } };
    public static readonly Vector3 Truck = new Vector3(45f, 0f, 0f);

    // The game's side: a generated level and one local player at (-5, 0, -5) facing +x; returns the player.
    public static PlayerAvatar BuildLevel(string locale = null)
    {
        if (locale != null)
        {
            var l = ScriptableObject.CreateInstance<Locale>();
            l.Identifier = new LocaleIdentifier(locale);
            LocalizationSettings.SelectedLocale = l;
        }
        var game = new GameObject("Game");
        game.AddComponent<RunManager>();
        game.AddComponent<AudioManager>();
        var level = game.AddComponent<LevelGenerator>();
        foreach (var f in Floors)
        {
            NavMesh.AddFloor(f[0], f[1], f[2], f[3]);
            Box("Floor", new Vector3((f[0] + f[2]) / 2f, -0.5f, (f[1] + f[3]) / 2f), new Vector3(f[2] - f[0], 1f, f[3] - f[1]));
        }
        Box("Wall West", new Vector3(-10.5f, 1.5f, 0f), new Vector3(1f, 3f, 20f));
        Box("Wall South", new Vector3(0f, 1.5f, -10.5f), new Vector3(20f, 3f, 1f));
        Box("Pillar", new Vector3(4f, 1.5f, 4f), new Vector3(1f, 3f, 1f));
        foreach (var p in new[] { new Vector3(0f, 0f, 0f), new Vector3(-8f, 0f, -8f), new Vector3(8f, 0f, -8f), new Vector3(-8f, 0f, 8f), new Vector3(0f, 0f, 20f), new Vector3(25f, 0f, 0f), Truck })
        {
            var point = new GameObject("Level Point").AddComponent<LevelPoint>();
            point.transform.position = p;
            point.Truck = p == Truck;
            level.LevelPathPoints.Add(point);
        }
        var player = new GameObject("Player");
        player.transform.position = new Vector3(-5f, 0f, -5f);
        player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        player.AddComponent<CameraShake>();
        var avatar = player.AddComponent<PlayerAvatar>();
        avatar.playerName = "Host";
        avatar.playerHealth = player.AddComponent<PlayerHealth>();
        avatar.RoomVolumeCheck = player.AddComponent<RoomVolumeCheck>();
        player.AddComponent<PlayerController>();
        player.AddComponent<PhysGrabber>();
        level.Generated = true;
        return avatar;
    }

    static void Box(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
    }

    // Steps the given seconds at fps, pressing each key at its second.
    public static void Run(float seconds, float fps = 30f, IList<(float at, KeyCode key)> presses = null)
    {
        float start = Time.time;
        var pending = (presses ?? new List<(float, KeyCode)>()).ToList();
        for (int frame = 0; frame < seconds * fps; frame++)
        {
            foreach (var p in pending.Where(p => Time.time - start >= p.at).ToList()) { Engine.Press(p.key); pending.Remove(p); }
            Engine.Step(1f / fps);
        }
    }
}
