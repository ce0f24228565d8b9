// Test helper: the game stand-in with the plug-in started as the mod loader starts it, frames run by
// hand and the log captured. Tests share static state, so they run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;
using ValheimRussianVoiceover;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimRussianVoiceover.Tests
{
    /// <summary>
    /// Owns one test's world: the _GameMain object with the game components the plug-in hooks, a
    /// camera, the redirected console and any temporary bank folders, all released in Dispose.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        /// <summary>
        /// The plug-in's own config file, named after its GUID; the constructor writes it only when
        /// lines are given, otherwise the plug-in creates it.
        /// </summary>
        public static readonly string PluginConfig = Path.Combine(Paths.ConfigPath, VoiceoverPlugin.PluginGuid + ".cfg");
        public static readonly string Switches = Path.Combine(Paths.ConfigPath, "ValheimVoiceControls.cfg");

        /// <summary>
        /// Captured before redirection so Dispose can put the real console back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        /// <summary>
        /// Receives everything written to Console during the session; tests search Log for the
        /// plug-in's messages.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        private readonly List<string> _temporary = new List<string>();
        public readonly GameObject Game = new GameObject("_GameMain");
        public readonly Chat Chat;
        public readonly TextViewer Viewer;
        /// <summary>
        /// The BepInEx_Manager object carrying the plug-in; each Start makes a new one and Stop
        /// destroys the current one.
        /// </summary>
        public GameObject Loader;

        /// <summary>A clean config folder, then the given lines as the plug-in's config file.</summary>
        public GameSession(params string[] pluginConfig)
        {
            // Deleting the whole config folder means no switch or config file from an earlier test
            // survives into this one.
            if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
            Directory.CreateDirectory(Paths.ConfigPath);
            if (pluginConfig.Length > 0) File.WriteAllLines(PluginConfig, pluginConfig);
            // Redirected before Start so messages logged during startup are captured.
            Console.SetOut(_log);
            Game.AddComponent<AudioMan>();
            Chat = Game.AddComponent<Chat>();
            Game.AddComponent<DreamTexts>();
            Game.AddComponent<MessageHud>();
            Viewer = Game.AddComponent<TextViewer>();
            Game.AddComponent<Menu>();
            Game.AddComponent<Hud>();
            new GameObject("Main Camera").AddComponent<Camera>();
        }

        public string Log { get { return _log.ToString(); } }

        public GameSession Start()
        {
            Loader = new GameObject("BepInEx_Manager");
            Loader.AddComponent<VoiceoverPlugin>();
            // A tenth of a second of frames lets startup work such as the bank load run before the
            // test looks.
            Run(0.1f);
            return this;
        }

        public void Stop() { UnityEngine.Object.Destroy(Loader); }

        public void Run(float seconds)
        {
            // Steps in fixed 0.02 s frames while the running total is below the target, so
            // Run(0.02f) is one step and longer runs round up; float sums of 0.02 can add one
            // extra step.
            for (float time = 0f; time < seconds; time += 0.02f) EngineLoop.Step(0.02f);
        }

        public GameObject Talker(string name, bool? munin = null)
        {
            GameObject talker = new GameObject(name);
            // Passing munin adds a Raven whose m_isMunin picks the hugin (false) or munin (true)
            // variant; null gives a plain talker.
            if (munin.HasValue) talker.AddComponent<Raven>().m_isMunin = munin.Value;
            return talker;
        }

        public void Say(GameObject talker, string text)
        {
            // The 30 passed here is the value the 3D test reads back as the source's maxDistance;
            // the 0.1 s run lets loading and playback start.
            Chat.SetNpcText(talker, Vector3.zero, 30f, 10f, talker.name, text, false);
            Run(0.1f);
        }

        public AudioSource Playing(string clip)
        {
            foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                if (source.isPlaying && source.clip.name == clip) return source;
            return null;
        }

        public int PlayingCount()
        {
            int count = 0;
            foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>()) if (source.isPlaying) count++;
            return count;
        }

        /// <summary>True when ClipCache answers at once, i.e. the clip is cached.</summary>
        public static bool Cached(string key)
        {
            bool answered = false;
            // The flag is set only if Request calls back before returning, which is how a cache
            // hit answers; the call still counts as a request for the key.
            ClipCache.Request(key, delegate(AudioClip clip) { answered = true; });
            return answered;
        }

        /// <summary>Writes an edit later than the file's last write, as a user does.</summary>
        public static void Edit(string path, string from, string to)
        {
            // The pause keeps the new write time clearly past the previous one, even where file
            // timestamps are coarse.
            Thread.Sleep(50);
            string text = File.ReadAllText(path);
            // Fails if the text to replace is absent, so an edit that changes nothing cannot pass
            // unnoticed.
            Assert.Contains(from, text);
            File.WriteAllText(path, text.Replace(from, to));
        }

        /// <summary>A voice bank in a temporary folder: index.json under folder lists key=file pairs; files are made at their own paths.</summary>
        public string Bank(string folder, string[] clips, params string[] files)
        {
            // A fresh GUID-named folder under the system temp path for each bank, recorded so
            // Dispose deletes it.
            string root = Path.Combine(Path.GetTempPath(), "voicebank-" + Guid.NewGuid().ToString("N"));
            _temporary.Add(root);
            string index = "{ \"language\": \"Russian\", \"clips\": [";
            for (int i = 0; i < clips.Length; i++)
            {
                string[] pair = clips[i].Split('=');
                // Entries are built by plain concatenation with voice Saga; for example
                // "moved=lines/moved.ogg" becomes { "key": "moved", "file": "lines/moved.ogg",
                // "voice": "Saga" }.
                index += (i > 0 ? ", " : string.Empty) + "{ \"key\": \"" + pair[0] + "\", \"file\": \"" + pair[1] + "\", \"voice\": \"Saga\" }";
            }
            Directory.CreateDirectory(Path.Combine(root, folder));
            File.WriteAllText(Path.Combine(root, folder, "index.json"), index + "] }");
            foreach (string file in files)
            {
                string path = Path.Combine(root, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Files are placed relative to root, not to folder, so a bank can list paths that
                // do not exist and keep the real files elsewhere; names starting with bad get
                // non-Ogg text, others just the OggS marker.
                File.WriteAllText(path, Path.GetFileName(file).StartsWith("bad") ? "not audio" : "OggS");
            }
            return root;
        }

        public void Dispose()
        {
            if (Loader != null) Stop();
            // Destroys every Unity object left, so the next session's FindObjectsOfType checks see
            // only its own objects.
            foreach (UnityEngine.Object item in UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>()) UnityEngine.Object.Destroy(item);
            Console.SetOut(_console);
            foreach (string root in _temporary) Directory.Delete(root, true);
        }
    }
}
