/*
 * Loads the first mod found in a directory. Each .dll is loaded by assembly name, and files that
 * fail to load are skipped. The first assembly whose MelonInfo names a MelonMod subclass is
 * instantiated, initialized once and returned; if none qualifies, an InvalidOperationException is
 * thrown.
 */
using System;
using System.IO;
using System.Reflection;
using MelonLoader;

namespace Ralnoza.Example;

/// <summary>Loads a mod as MelonLoader does: finds it through its assembly's MelonInfo, creates it, initializes it.</summary>
internal static class ModLoader
{
    public static MelonMod Load(string directory)
    {
        // When several assemblies qualify, the one that loads depends on the order in which the
        // files are listed.
        foreach (string file in Directory.GetFiles(directory, "*.dll"))
        {
            Assembly assembly;
            try { assembly = Assembly.Load(AssemblyName.GetAssemblyName(file)); }
            catch (Exception) { continue; }
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType)) continue;
            Console.WriteLine($"Loading {info.Name} v{info.Version} by {info.Author}");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            // Initialization happens here and only here; Host.Start makes sure this runs once.
            mod.OnInitializeMelon();
            return mod;
        }
        throw new InvalidOperationException("No mod with a MelonInfo attribute was found in " + directory);
    }
}
