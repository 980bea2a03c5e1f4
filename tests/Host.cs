using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Harmony's patches and the plug-in's statics are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The example's scene with the plug-in loaded once per test process, as the game loads it, in a
/// game folder of its own. The log is what the plug-in printed.
/// </summary>
internal static class Host
{
    internal static readonly StringWriter Log = new StringWriter();
    internal static readonly string Folder = Directory.CreateTempSubdirectory("ultrawide-tests-").FullName;

    static Host()
    {
        Directory.SetCurrentDirectory(Folder);
        Console.SetOut(TextWriter.Synchronized(Log));
        Game.Build();
        Game.LoadPlugin();
        PlayerLoop.Step();
    }

    internal static void Frames(int width, int height, int count = 3)
    {
        Screen.SetResolution(width, height, FullScreenMode.FullScreenWindow);
        for (int i = 0; i < count; i++) PlayerLoop.Step();
    }

    /// <summary>The UI object at a path that starts with its root's name.</summary>
    internal static RectTransform Ui(string path)
    {
        var parts = path.Split('/', 2);
        var root = Resources.FindObjectsOfTypeAll<RectTransform>().Single(r => r.parent == null && r.name == parts[0]);
        return parts.Length == 1 ? root : (RectTransform)root.Find(parts[1]);
    }
}
