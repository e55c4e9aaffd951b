// Stand-in for the Unity Mod Manager (UnityModManagerNet) and for the game's classes that
// src/Main.cs patches. The manager's part loads a mod from its folder by Info.json; the game's
// methods do nothing themselves, and the host and the tests call them where the game would.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace UnityModManagerNet
{
    public class UnityModManager
    {
        public class ModInfo
        {
            public string Id;
            public string AssemblyName;
            public string EntryMethod;
        }

        public class ModEntry
        {
            public ModInfo Info;
            /// <summary>The mod's folder, ending in a separator.</summary>
            public string Path;
            public ModLogger Logger;
            public Func<ModEntry, bool, bool> OnToggle;
            public Action<ModEntry> OnGUI;
            public Action<ModEntry, float> OnUpdate;

            /// <summary>Reads the folder's Info.json, loads its assembly and calls its entry method.</summary>
            public static ModEntry Load(string folder)
            {
                folder = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                var fields = Regex.Matches(File.ReadAllText(folder + "Info.json"), "\"(\\w+)\"\\s*:\\s*\"([^\"]*)\"").Cast<Match>()
                    .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
                ModInfo info = new ModInfo { Id = fields["Id"], AssemblyName = fields["AssemblyName"], EntryMethod = fields["EntryMethod"] };
                ModEntry entry = new ModEntry { Info = info, Path = folder, Logger = new ModLogger(info.Id) };
                int dot = info.EntryMethod.LastIndexOf('.');
                Assembly.LoadFrom(folder + info.AssemblyName).GetType(info.EntryMethod.Substring(0, dot), true)
                    .GetMethod(info.EntryMethod.Substring(dot + 1)).Invoke(null, new object[] { entry });
                return entry;
            }

            public class ModLogger
            {
                readonly string id;

                public ModLogger(string id) => this.id = id;

                public void Log(string str) => Console.WriteLine("[" + id + "] " + str);
                public void Error(string str) => Log("[Error] " + str);
            }
        }
    }
}

public class scrMistakesManager
{
    /// <summary>The accuracy so far, a fraction from 0 to 1.</summary>
    public double percentXAcc;
}

/// <summary>The level's controller; instance is set while a level is played.</summary>
public class scrController
{
    public static scrController instance;
    public scrMistakesManager mistakesManager = new scrMistakesManager();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FailAction() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitToMainMenu() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetCustomLevel() { }

    /// <summary>Whether the player gave a valid input this frame; here no key is ever pressed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ValidInputWasTriggered() => false;
}

public class scrUIController
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WipeFromBlack() { }
}

public class scnEditor
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetScene() { }
}
