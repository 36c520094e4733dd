// Stand-in for Unity's UnityEngine: only what Fusion Teams and its host use. The host moves the engine clock on.
using System;

namespace UnityEngine;

public readonly record struct Color(float r, float g, float b, float a)
{
    public static Color red => new(1, 0, 0, 1);
    public static Color blue => new(0, 0, 1, 1);
    public static Color cyan => new(0, 1, 1, 1);
    public static Color white => new(1, 1, 1, 1);
}

public static class Time
{
    /// <summary>
    /// Settable here, unlike Unity's read-only clock.
    /// </summary>
    public static float unscaledTime { get; set; }
}

public static class Mathf
{
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
}
