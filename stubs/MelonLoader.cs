// Stand-in for MelonLoader, the mod loader of BONELAB: the mod base class, its logger, the attributes that name a mod,
// and the loader's step that finds and creates the mod of an assembly.
using System;
using System.Reflection;
using UnityEngine;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
{
    public Type SystemType => type;
    public string Name => name;
    public string Version => version;
    public string Author => author;
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonGameAttribute(string developer, string game) : Attribute
{
    public string Developer => developer;
    public string Name => game;
}

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; private set; }

    public virtual void OnInitializeMelon() { }

    public virtual void OnUpdate() { }

    // As MelonLoader does: the mod class named by the assembly's MelonInfo, created with its logger. The host initialises it.
    public static MelonMod Create(Assembly assembly)
    {
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.LoggerInstance = new(info.Name);
        return mod;
    }

    // The host's frames for the given time: at most 0.25 s apart, each moving the engine clock on and calling OnUpdate.
    public void RunFrames(float seconds)
    {
        do
        {
            float step = Math.Min(seconds, 0.25f);
            Time.unscaledTime += step;
            seconds -= step;
            OnUpdate();
        } while (seconds > 0);
    }
}

public static class MelonLogger
{
    public static void Msg(string text) => Console.WriteLine(text);

    public sealed class Instance(string name)
    {
        public void Msg(string text) => Console.WriteLine("[" + name + "] " + text);

        public void Warning(string text) => Console.WriteLine("[" + name + "] Warning: " + text);
    }
}
