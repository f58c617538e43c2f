using System.Collections.Generic;
using UnityEngine;

namespace RoiDesRats;

// Small helpers over the game's own functions.
internal static class U
{
    // The host, or the only player.
    internal static bool Master => SemiFunc.IsMasterClientOrSingleplayer();
    internal static bool MP => SemiFunc.IsMultiplayer();

    // 0 before from, 1 after to, an eased ramp between.
    internal static float Smooth(float from, float to, float t)
    {
        float x = Mathf.Clamp01((t - from) / (to - from));
        return x * x * (3f - 2f * x);
    }

    internal static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    // Wall rays: only the layers in the mask, never triggers.
    internal static bool Raycast(Vector3 from, Vector3 dir, float distance, int mask, out RaycastHit hit)
        => Physics.Raycast(from, dir, out hit, distance, mask, QueryTriggerInteraction.Ignore);

    internal static bool Blocked(Vector3 from, Vector3 to, int mask)
    {
        Vector3 d = to - from;
        return Raycast(from, d.normalized, d.magnitude, mask, out _);
    }

    internal static List<PlayerAvatar> Players() => SemiFunc.PlayerGetList();

    // A live player who is not disabled (dead or out of the game).
    internal static bool Valid(PlayerAvatar p) => p && !p.isDisabled;

    // Stable for as long as the player's avatar exists.
    internal static int Id(PlayerAvatar p) => p.GetInstanceID();

    // HurtOther reaches the player on whichever client owns them.
    internal static void Hurt(PlayerAvatar p, int damage, Enemy enemy)
        => p.playerHealth.HurtOther(damage, enemy.transform.position, false);

    // The truck's level point; with none, a point so far away that nothing is near the truck.
    internal static Vector3 TruckPos()
    {
        var points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points != null)
            foreach (var p in points)
                if (p && p.Truck) return p.transform.position;
        return Vector3.positiveInfinity;
    }

    internal static void BreakGrabs(PhysGrabObject grab)
    {
        if (!grab) return;
        foreach (var grabber in grab.playerGrabbing.ToArray()) grabber.ReleaseObject();
    }

    // Shakes the camera of anyone within far of the point, fully within near.
    internal static void Shake(Vector3 at, float strength, float time, float near, float far)
    {
        if (CameraShake.instance) CameraShake.instance.ShakeDistance(strength, near, far, at, time);
    }
}
