using System;
using System.IO;
using BepInEx;
using RoiDesRats;
using UnityEngine;
using Xunit;

// The stand-ins share static state: one test at a time, each in a fresh world.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoiDesRats.Tests;

// A fresh world: the example host's level and player, and the plug-in loaded from a config file
// holding the given lines; the console (the plug-in's log) is captured.
sealed class World : IDisposable
{
    readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "roidesrats-" + Guid.NewGuid().ToString("N"));
    public readonly PlayerAvatar Player;
    public readonly BaseUnityPlugin Plugin;

    public World(string config = "", string locale = null)
    {
        Engine.Reset();
        UnityEngine.Random.InitState(7);
        Console.SetOut(log);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(ConfigPath, config.Replace(';', '\n'));
        Player = Host.BuildLevel(locale);
        Plugin = Host.LoadPlugin(Folder);
    }

    public string ConfigPath => Path.Combine(Folder, RoiDesRats.Plugin.GUID + ".cfg");
    public string Log => log.ToString();
    public RatKingAI King => RatKingAI.Existing();
    public EnemyRigidbody Body => King.transform.parent.Find("Rigidbody").GetComponent<EnemyRigidbody>();
    public void Run(float seconds) => Host.Run(seconds);
    public void Press(KeyCode key) { Engine.Press(key); Run(0.1f); }

    // Steps until the king is in the state; fails after the given seconds.
    public void RunUntil(RatKingAI.State state, float seconds = 30f)
    {
        for (float t = 0f; t < seconds; t += 0.1f) { if (King && King.state == state) return; Run(0.1f); }
        Assert.Fail($"The king never reached {state}.\n{Log}");
    }

    public void Dispose()
    {
        Console.SetOut(console);
        Engine.Reset();
        Directory.Delete(Folder, true);
    }
}
