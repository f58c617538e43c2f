using System.IO;

namespace RoiDesRats;

internal static class Resource
{
    // The bytes of a resource embedded in this assembly. A missing name throws, and Plugin.Awake's
    // catch logs it.
    internal static byte[] Embedded(string name)
    {
        using var stream = typeof(Resource).Assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("Embedded resource not found: " + name);
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }
}
