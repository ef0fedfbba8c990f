// Stands in for the game's screen and install folder: lines that would be shown are printed with
// the frame time, and a mod's data files are found beside its assembly.
using System;

namespace Stubs;

public static class Screen
{
    public static void Say(string text) => Console.WriteLine(FormattableString.Invariant($"{UnityEngine.Time.time:0.00} {text}"));

    // A point as the printed lines show it.
    public static string At(UnityEngine.Vector3 v) => FormattableString.Invariant($"{v.x:0.0},{v.y:0.0},{v.z:0.0}");
}

public static class ModFiles
{
    public static string Path(string file) => System.IO.Path.Combine(AppContext.BaseDirectory, file);
}
