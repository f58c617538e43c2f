using UnityEngine;

namespace RoiDesRats;

// Mesh instances: which part is loaded, how it is parented and where its pivot is.
internal static class ModelLayout
{
    public static readonly string[] Parts = { "king", "rat" };

    public static readonly string[] Parents = { "", "" };

    public static readonly Vector3[] Pivots = {
        new Vector3(0f, 0f, 0f),  // king
        new Vector3(0f, 0f, 0f)  // rat
    };

    /// <summary>
    /// PrefabBuilder takes entry 0 as the rat part, so it must be the name of a built part.
    /// </summary>
    public static readonly string[] Detached = { "rat" };
}
