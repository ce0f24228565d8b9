// The host: does the part of the game with the mod loader. It loads the plug-ins under
// BepInEx/plugins as the loader does, then makes one game call per line read from standard input,
// runs frames and prints what plays.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

/// <summary>
/// Holds one game object with the game components and a table of talkers for the whole run; each
/// input line goes through Handle, then frames, then Report.
/// </summary>
internal static class Program
{
    /// <summary>
    /// One frame at 60 frames per second, so RunFrames(0.5f) steps about 30 frames.
    /// </summary>
    private const float Frame = 1f / 60f;

    /// <summary>
    /// Keyed by the name exactly as typed, so hugin and Hugin are two different talkers, and only
    /// the lowercase one is a raven.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Talkers = new Dictionary<string, GameObject>();
    private static GameObject _game;

    private static void Main()
    {
        // AddComponent calls Awake at once, so each of these components sets its static instance,
        // and AudioMan builds its mixer, before any plug-in component is created below.
        _game = new GameObject("_GameMain");
        _game.AddComponent<AudioMan>();
        _game.AddComponent<Chat>();
        _game.AddComponent<DreamTexts>();
        _game.AddComponent<MessageHud>();
        _game.AddComponent<TextViewer>();
        _game.AddComponent<Menu>();
        _game.AddComponent<Hud>();
        // Needed for Camera.main, which gives the first live camera, or null when there is none.
        new GameObject("Main Camera").AddComponent<Camera>();

        GameObject manager = new GameObject("BepInEx_Manager");
        // All plug-ins share this one object, so destroying it at the end of input tears every
        // plug-in down together; a missing folder gives no plug-ins.
        foreach (Type plugin in FindPlugins(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"))) manager.AddComponent(plugin);
        // Lets start-up coroutines and next-frame file loads finish before the first command runs.
        RunFrames(0.5f);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without an echo.
            if (line.Length == 0 || line[0] == '#') continue;
            Console.WriteLine("> " + line);
            // Splits into at most three words: command, argument and the remainder left whole, so
            // "npc hugin Hello there" gives topic hugin and text "Hello there". A false result,
            // from a bad or unknown command, skips the report.
            if (!Handle(line.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries))) continue;
            Report();
        }
        Console.WriteLine("> end of input: the plug-in's GameObject is destroyed");
        // Destroying the manager sends OnDestroy to each plug-in, so the last report shows what
        // still plays after they are gone.
        UnityEngine.Object.Destroy(manager);
        Report();
    }

    /// <summary>Loads every DLL under the plug-in folder, then returns the BaseUnityPlugin types that carry BepInPlugin.</summary>
    private static List<Type> FindPlugins(string folder)
    {
        List<Assembly> assemblies = new List<Assembly>();
        // Every DLL in the folder and its subfolders is loaded before any of them is scanned.
        if (Directory.Exists(folder))
            foreach (string file in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories)) assemblies.Add(Assembly.LoadFrom(file));
        List<Type> plugins = new List<Type>();
        foreach (Assembly assembly in assemblies)
        {
            Type[] types;
            // When some types fail to load, the exception's Types array keeps the ones that loaded
            // and has null for the rest; the null check below skips those.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { types = exception.Types; }
            // Only a BepInPlugin attribute declared on the type itself counts, not one inherited
            // from a base class.
            foreach (Type type in types)
                if (type != null && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin), false)) plugins.Add(type);
        }
        return plugins;
    }

    private static bool Handle(string[] words)
    {
        // Only the command is case-insensitive; arguments are used as typed.
        string command = words[0].ToLowerInvariant();
        string argument = words.Length > 1 ? words[1] : string.Empty;
        // For "message The raven speaks", argument is "The" and rest is "The raven speaks".
        string rest = words.Length > 2 ? argument + " " + words[2] : argument;
        switch (command)
        {
            case "npc":
                // Places the text 2 units above a talker at (0, 0, 8), with cull distance 20 and
                // time to live 15; the argument serves as both the talker's name and the topic.
                _game.GetComponent<Chat>().SetNpcText(Talker(argument), new Vector3(0f, 2f, 0f), 20f, 15f, argument, words.Length > 2 ? words[2] : string.Empty, false);
                break;
            case "clear":
                Chat chat = _game.GetComponent<Chat>();
                GameObject talker = Talker(argument);
                // ClearNpcText takes the entry, not the talker, so the entry is found by its
                // object; an unknown name creates a new talker, which matches nothing.
                Chat.NpcText npc = chat.m_npcTexts.Find(delegate(Chat.NpcText t) { return t.m_go == talker; });
                if (npc == null) { Console.WriteLine("no text shown for " + argument); return false; }
                chat.ClearNpcText(npc);
                break;
            case "clearall": _game.GetComponent<Chat>().ClearAllNpcTexts(); break;
            case "dream":
                DreamTexts dreams = _game.GetComponent<DreamTexts>();
                DreamTexts.DreamText dream = new DreamTexts.DreamText();
                dream.m_text = rest;
                // A single-entry list makes the random pick always this text.
                dreams.m_texts = new List<DreamTexts.DreamText> { dream };
                dreams.GetRandomDreamText();
                break;
            case "message": _game.GetComponent<MessageHud>().ShowMessage(MessageHud.MessageType.Center, rest); break;
            case "text": _game.GetComponent<TextViewer>().ShowText(TextViewer.Style.Rune, string.Empty, rest, false); break;
            case "hide": _game.GetComponent<TextViewer>().Hide(); break;
            case "hideintro": _game.GetComponent<TextViewer>().HideIntro(); break;
            // The word on sets the flag and any other word clears it; IsShowingIntro, IsVisible
            // and IsUserHidden read these fields. For hud, off is the word that hides it.
            case "intro": _game.GetComponent<TextViewer>().m_showingIntro = argument == "on"; break;
            case "menu": _game.GetComponent<Menu>().m_visible = argument == "on"; break;
            case "hud": _game.GetComponent<Hud>().m_userHidden = argument == "off"; break;
            case "wait":
                float seconds;
                // Uses the invariant culture, so "1.5" means one and a half seconds under any
                // system locale.
                if (!float.TryParse(argument, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds)) { Console.WriteLine("wait needs seconds"); return false; }
                RunFrames(seconds);
                // Returns before the half second that follows every other command, so wait runs
                // only its own frames.
                return true;
            default:
                Console.WriteLine("unknown event: " + command);
                return false;
        }
        // Gives next-frame work, such as a clip load, time to finish before Report.
        RunFrames(0.5f);
        return true;
    }

    /// <summary>The talker of that name, made once; hugin and munin are ravens.</summary>
    private static GameObject Talker(string name)
    {
        GameObject talker;
        if (Talkers.TryGetValue(name, out talker)) return talker;
        talker = new GameObject(name);
        talker.transform.position = new Vector3(0f, 0f, 8f);
        // Only hugin and munin get a Raven, with m_isMunin true for munin alone.
        if (name == "hugin" || name == "munin") talker.AddComponent<Raven>().m_isMunin = name == "munin";
        Talkers[name] = talker;
        return talker;
    }

    private static void RunFrames(float seconds)
    {
        // Time is summed in floats, so the frame count is about seconds times 60; zero or negative
        // seconds runs no frames.
        for (float time = 0f; time < seconds; time += Frame) EngineLoop.Step(Frame);
    }

    private static void Report()
    {
        int playing = 0;
        // Looks at every live audio source, not only those of the plug-ins, and lists just the
        // playing ones.
        foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
        {
            if (!source.isPlaying) continue;
            playing++;
            Transform parent = source.transform.parent;
            // Any spatial blend above zero is reported as 3D, and a source with no mixer group is
            // shown as none.
            Console.WriteLine("  playing: " + source.gameObject.name + (parent != null ? " on " + parent.gameObject.name : string.Empty)
                + ", clip " + source.clip.name + ", volume " + source.volume.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                + ", " + (source.spatialBlend > 0f ? "3D" : "2D")
                + ", mixer group " + (source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "none"));
        }
        if (playing == 0) Console.WriteLine("  nothing plays");
    }
}
