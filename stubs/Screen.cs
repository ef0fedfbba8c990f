// Stands in for the game's screen and install folder: lines that would be shown are printed with
// the frame time, and a mod's data files are found beside its assembly.
using System;

namespace Stubs;

public static class Screen
{
    public static void Say(string text) => Console.WriteLine(FormattableString.Invariant($"{UnityEngine.Time.time:0.00} {text}"));
}

public static class ModFiles
{
    public static string Path(string file) => System.IO.Path.Combine(AppContext.BaseDirectory, file);
}
