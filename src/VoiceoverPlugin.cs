/*
 * Loads a Russian voice bank and, when playback is allowed, starts a persistent host whose
 * per-frame Update drives VoiceSwitches and VoicePlayer, then applies Harmony hooks that trigger
 * playback. Awake binds config first, registers localization, resolves the voice folder next to
 * the plugin DLL, and loads index.json. It then initializes line switches from every entry, and
 * only after that checks the master switch and the AudioDialogues conflict before creating the
 * host, cache and player. VoiceBank parses index.json with regexes rather than a JSON parser and
 * stores entries under trimmed lowercase keys. Its lookups later turn raw game text into those
 * keys, including $token forms and per-speaker variants.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimRussianVoiceover
{
    /// <summary>
    /// A hard dependency makes BepInEx refuse to load this plugin unless Jotunn is present.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class VoiceoverPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "landenia.valheim.russianvoiceover";
        public const string PluginName = "Valheim Russian Voiceover";
        public const string PluginVersion = "1.0.4";

        /// <summary>
        /// Assigned at the start of Awake; the static helpers below log through it, so they must
        /// not run before Awake.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Stays null whenever Awake returns early: bank load failure, playback disabled, or
        /// AudioDialogues detected.
        /// </summary>
        internal static VoiceoverHost Host;
        /// <summary>
        /// These entries are null until BindConfig runs, which is why LogToken null-checks
        /// LogTokens before reading it.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<float> Reverb;
        internal static ConfigEntry<int> CacheSize;
        internal static ConfigEntry<float> DreamFadeIn;
        internal static ConfigEntry<bool> VoiceMessages;
        internal static ConfigEntry<bool> LogTokens;

        /// <summary>
        /// Null when Awake returned before patching, so OnDestroy checks it before unpatching.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            BindConfig();

            BogWitchLocalization.TryRegister();

            string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string voices = VoiceBank.ResolveRoot(pluginFolder);
            // On failure Awake returns before switches, host, cache or patches exist, so nothing
            // later can reach an empty bank.
            if (!VoiceBank.Load(voices))
            {
                Log.LogError("Voice bank could not be loaded. Checked standard, flattened and nested Thunderstore/r2modman layouts under: " + pluginFolder);
                return;
            }
            // Switches are built from all entries even when playback is disabled, matching the log
            // message below.
            VoiceSwitches.Initialize(VoiceBank.AllEntries);

            // Returning here skips the host, cache, player and every Harmony patch; only the
            // loaded bank and switches remain.
            if (!Enabled.Value)
            {
                Log.LogInfo("Voice playback is disabled in configuration. Localization and line switches remain available.");
                return;
            }

            // AudioDialogues hooks the same lines; running both engines produces double voices.
            if (Compatibility.ExternalAudioDialoguesLoaded())
            {
                Log.LogError("Halvard AudioDialogues is also loaded. Own playback engine is standing down to prevent double voices. Remove/disable AudioDialogues and restart the game.");
                return;
            }

            // DontDestroyOnLoad keeps the host and its Update ticking across scene changes, and
            // HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
            GameObject hostObject = new GameObject("ValheimRussianVoiceoverHost");
            UnityEngine.Object.DontDestroyOnLoad(hostObject);
            hostObject.hideFlags = HideFlags.HideAndDontSave;
            Host = hostObject.AddComponent<VoiceoverHost>();
            // The cache is set up before the player and before Preload, and preloading asks for
            // half the cache size, e.g. CacheSize 64 requests at most 32 keys (4 to 256 across the
            // allowed 8 to 512 range).
            ClipCache.Initialize(Host, CacheSize.Value);
            VoicePlayer.Initialize(Host);
            ClipCache.Preload(VoiceBank.PreloadKeys(CacheSize.Value / 2));

            // Using PluginGuid as the Harmony id lets UnpatchSelf in OnDestroy remove only this
            // plugin's patches.
            _harmony = new Harmony(PluginGuid);
            int active = PatchManager.Apply(_harmony);
            LogCompatibilityStatus(active);
        }

        /// <summary>
        /// Exactly 8 active groups logs OK, any other positive count logs a degraded warning, and
        /// zero or less logs an error; each non-OK message includes the failed group names from
        /// PatchManager.
        /// </summary>
        private static void LogCompatibilityStatus(int active)
        {
            string failures = PatchManager.FailedGroupSummary();
            if (active == 8)
            {
                Log.LogInfo("[COMPATIBILITY OK] Valheim Russian Voiceover 1.0.4. Harmony coverage: 8/8. All required Valheim dialogue hooks are active. AudioDialogues is not required.");
            }
            else if (active > 0)
            {
                Log.LogWarning("[COMPATIBILITY DEGRADED] Valheim Russian Voiceover 1.0.4. Harmony coverage: " + active + "/" + 8 + ". Working hooks remain active, but some voice categories may not play. Failed groups: " + failures + ". This usually means Valheim changed one or more dialogue APIs; see the [patch] diagnostics above.");
            }
            else
            {
                Log.LogError("[COMPATIBILITY FAILED] Valheim Russian Voiceover 1.0.4. Harmony coverage: 0/" + 8 + ". No required dialogue hooks are active, so Russian voice playback cannot be triggered. Failed groups: " + failures + ". Valheim likely changed the dialogue API; update this mod before relying on voice playback.");
            }
        }

        /// <summary>
        /// Bind returns the value already stored in the config file when one exists; the
        /// AcceptableValueRange descriptions give BepInEx the limits it clamps the numeric settings
        /// to.
        /// </summary>
        private void BindConfig()
        {
            Enabled = Config.Bind("Playback", "Enabled", true, "Master switch for Russian voice playback.");
            Volume = Config.Bind("Playback", "Volume", 1.0f, new ConfigDescription("Voice volume multiplier.", new AcceptableValueRange<float>(0f, 2f)));
            Reverb = Config.Bind("Playback", "Reverb", 1.0f, new ConfigDescription("3D voice reverb send multiplier. 0 = dry.", new AcceptableValueRange<float>(0f, 2f)));
            CacheSize = Config.Bind("Performance", "CacheSize", 64, new ConfigDescription("Decoded OGG clips kept in memory.", new AcceptableValueRange<int>(8, 512)));
            DreamFadeIn = Config.Bind("Playback", "DreamFadeIn", 1.5f, new ConfigDescription("Dream voice fade-in time in seconds.", new AcceptableValueRange<float>(0f, 5f)));
            VoiceMessages = Config.Bind("Playback", "VoiceMessages", true, "Speak supported MessageHud lines.");
            LogTokens = Config.Bind("Diagnostics", "LogTokens", false, "Log resolved/missing localization keys once per session.");
        }

        /// <summary>
        /// Unpatching, stopping playback and clearing the cache run inside one try, so an exception
        /// ends the sequence at that step and is only logged at debug level.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (_harmony != null) _harmony.UnpatchSelf();
                VoicePlayer.StopAll();
                VoicePlayer.Stop2D();
                ClipCache.Clear();
            }
            catch (Exception exception) { if (Log != null) Log.LogDebug("Shutdown cleanup: " + exception.Message); }
        }
    }

    /// <summary>
    /// Exists only when playback started, so the switch and player ticks never run while playback
    /// is disabled; switches tick before the player each frame.
    /// </summary>
    public sealed class VoiceoverHost : MonoBehaviour
    {
        private void Update()
        {
            VoiceSwitches.Tick();
            VoicePlayer.Tick();
        }
    }

    /// <summary>
    /// Detects the AudioDialogues mod, which hooks the same dialogue methods
    /// and would produce overlapping/duplicate voices beside this engine.
    /// </summary>
    internal static class Compatibility
    {
        /// <summary>
        /// Scans every loaded assembly except this one and reports a conflict on a case-insensitive
        /// assembly name match, or when the assembly exposes the known AudioDialogues player type.
        /// GetType is called without throwing on a missing type, and the empty catch also absorbs
        /// failures from assemblies that cannot be inspected.
        /// </summary>
        internal static bool ExternalAudioDialoguesLoaded()
        {
            Assembly current = Assembly.GetExecutingAssembly();
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                if (assembly == current) continue;
                string name = assembly.GetName().Name ?? string.Empty;
                if (string.Equals(name, "AudioDialogues", StringComparison.OrdinalIgnoreCase)) return true;
                // Also accept an internal type from the same assembly if the package is repackaged.
                try
                {
                    Type probe = assembly.GetType("AudioDialogues.Audio.VoicePlayer", false);
                    if (probe != null) return true;
                }
                catch { }
            }
            return false;
        }
    }

    /// <summary>
    /// Key holds the normalized lookup key and File the relative path with platform separators.
    /// Root holds the voices folder, and AbsoluteFile is the resolved existing path, left null when
    /// the OGG was not found at load time.
    /// </summary>
    internal sealed class VoiceEntry
    {
        internal string Key;
        internal string File;
        internal string Voice;
        internal string Root;
        internal string AbsoluteFile;
    }

    internal static class VoiceBank
    {
        /// <summary>
        /// Entries is keyed by trimmed lowercase keys and uses a case-insensitive comparer. Logged
        /// holds the hit/miss ids already reported, so each token logs once until the next Load.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, VoiceEntry> Entries = new System.Collections.Generic.Dictionary<string, VoiceEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Generic.HashSet<string> Logged = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Matches a $ followed by letters, digits or underscores; group 1 is the name without the
        /// $.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TokenPattern = new System.Text.RegularExpressions.Regex(@"\$([A-Za-z0-9_]+)", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Matches only brace blocks with no braces inside, so each innermost object is captured
        /// while wrapping objects are never matched whole.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ObjectPattern = new System.Text.RegularExpressions.Regex(@"\{[^{}]*\}", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);
        /// <summary>
        /// Captures the first "language" string value, allowing backslash-escaped characters inside
        /// the quotes.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LanguagePattern = new System.Text.RegularExpressions.Regex("\"language\"\\s*:\\s*\"(?<v>(?:\\\\.|[^\"])*)\"", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        internal static System.Collections.Generic.ICollection<VoiceEntry> AllEntries { get { return Entries.Values; } }
        internal static int Count { get { return Entries.Count; } }
        internal static string Language { get; private set; }

        /// <summary>
        /// Candidates are tried in order: plugin/voices, the plugin folder itself, then each child
        /// folder's voices subfolder and the child folder. The first one passing LooksLikeVoiceRoot
        /// wins, after which a recursive index.json search is tried. Null is returned only for an
        /// empty input.
        /// </summary>
        internal static string ResolveRoot(string pluginDirectory)
        {
            if (string.IsNullOrEmpty(pluginDirectory)) return null;
            System.Collections.Generic.List<string> candidates = new System.Collections.Generic.List<string>();
            AddCandidate(candidates, Path.Combine(pluginDirectory, "voices"));
            AddCandidate(candidates, pluginDirectory);
            try
            {
                string[] children = Directory.GetDirectories(pluginDirectory);
                for (int i = 0; i < children.Length; i++)
                {
                    AddCandidate(candidates, Path.Combine(children[i], "voices"));
                    AddCandidate(candidates, children[i]);
                }
            }
            catch { }
            for (int i = 0; i < candidates.Count; i++)
            {
                if (LooksLikeVoiceRoot(candidates[i]))
                {
                    // For example, a plugin folder with voices/index.json logs "standard", an
                    // index.json directly in the plugin folder logs "flattened", and any child
                    // match logs "nested".
                    string layout = string.Equals(candidates[i], Path.Combine(pluginDirectory, "voices"), StringComparison.OrdinalIgnoreCase) ? "standard" : (string.Equals(candidates[i], pluginDirectory, StringComparison.OrdinalIgnoreCase) ? "flattened" : "nested");
                    VoiceoverPlugin.Log.LogInfo("[voicebank] Resolved " + layout + " layout: " + candidates[i]);
                    return candidates[i];
                }
            }
            // r2modman/Thunderstore imports sometimes expose flattened or nested copies.
            // Search all subdirectories for an index.json that has this exact voices contract.
            try
            {
                // The first folder holding a qualifying index.json wins; folders already rejected
                // above simply fail the check again.
                string[] indexes = Directory.GetFiles(pluginDirectory, "index.json", SearchOption.AllDirectories);
                for (int i = 0; i < indexes.Length; i++)
                {
                    string folder = Path.GetDirectoryName(indexes[i]);
                    if (LooksLikeVoiceRoot(folder))
                    {
                        VoiceoverPlugin.Log.LogWarning("[voicebank] Recovered non-standard package layout: " + folder);
                        return folder;
                    }
                }
            }
            catch (Exception exception) { VoiceoverPlugin.Log.LogDebug("Voice bank layout scan failed: " + exception.Message); }
            VoiceoverPlugin.Log.LogError("No valid voice bank root found under plugin directory: " + pluginDirectory);
            // Returning the expected standard path, rather than null, lets Load report a concrete
            // missing folder.
            return Path.Combine(pluginDirectory, "voices");
        }

        /// <summary>
        /// Skips empty paths and case-insensitive duplicates, so a folder reached two ways is
        /// checked only once.
        /// </summary>
        private static void AddCandidate(System.Collections.Generic.List<string> candidates, string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (string.Equals(candidates[i], path, StringComparison.OrdinalIgnoreCase)) return;
            }
            candidates.Add(path);
        }

        /// <summary>
        /// A folder qualifies when its index.json merely contains the quoted words clips, key and
        /// file anywhere in the text; no parsing happens, and any read error counts as not a root.
        /// </summary>
        private static bool LooksLikeVoiceRoot(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return false;
            string indexPath = Path.Combine(folder, "index.json");
            if (!File.Exists(indexPath)) return false;
            try
            {
                string text = File.ReadAllText(indexPath, System.Text.Encoding.UTF8);
                return text.IndexOf("\"clips\"", StringComparison.OrdinalIgnoreCase) >= 0
                    && text.IndexOf("\"key\"", StringComparison.OrdinalIgnoreCase) >= 0
                    && text.IndexOf("\"file\"", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// State is cleared first so a reload never mixes old and new entries, and Language falls
        /// back to Russian unless index.json supplies a language value.
        /// </summary>
        internal static bool Load(string voicesFolder)
        {
            Entries.Clear();
            Logged.Clear();
            Language = "Russian";
            if (string.IsNullOrEmpty(voicesFolder) || !Directory.Exists(voicesFolder))
            {
                VoiceoverPlugin.Log.LogError("Missing voices folder: " + voicesFolder);
                return false;
            }
            string indexPath = Path.Combine(voicesFolder, "index.json");
            if (!File.Exists(indexPath))
            {
                VoiceoverPlugin.Log.LogError("Missing voice index: " + indexPath);
                return false;
            }
            try
            {
                string text = File.ReadAllText(indexPath, System.Text.Encoding.UTF8);

                System.Text.RegularExpressions.Match languageMatch = LanguagePattern.Match(text);
                if (languageMatch.Success) Language = JsonUnescape(languageMatch.Groups["v"].Value);

                // Every innermost brace block is treated as a candidate clip; blocks lacking a
                // non-empty key or file are skipped.
                System.Text.RegularExpressions.MatchCollection objects = ObjectPattern.Matches(text);
                System.Collections.Generic.Dictionary<string, string> oggLookup = BuildOggLookup(voicesFolder);
                int missing = 0;
                int recovered = 0;
                for (int i = 0; i < objects.Count; i++)
                {
                    string block = objects[i].Value;
                    string key = ReadJsonField(block, "key");
                    string file = ReadJsonField(block, "file");
                    if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(file)) continue;

                    // A missing voice field is stored as an empty string rather than null.
                    key = Normalize(key);
                        string voice = ReadJsonField(block, "voice") ?? string.Empty;
                    VoiceEntry entry = new VoiceEntry();
                    entry.Key = key;
                    entry.File = file.Replace('/', Path.DirectorySeparatorChar);
                    entry.Voice = voice;
                    entry.Root = voicesFolder;
                    // An entry whose file is neither at the indexed path nor recoverable by name
                    // is still stored, with AbsoluteFile null, and counted as missing; GetPath
                    // later returns null for it.
                    string normalPath = Path.Combine(voicesFolder, entry.File);
                    if (File.Exists(normalPath)) entry.AbsoluteFile = normalPath;
                    else
                    {
                        // If the OGG is not at the indexed path but elsewhere under the
                        // voices tree, recover it by exact file name.
                        string recoveredPath;
                        if (oggLookup.TryGetValue(Path.GetFileName(entry.File), out recoveredPath) && !string.IsNullOrEmpty(recoveredPath))
                        {
                            entry.AbsoluteFile = recoveredPath;
                            recovered++;
                        }
                        else missing++;
                    }
                    // Duplicate keys overwrite, so the last block with a given key wins.
                    Entries[key] = entry;
                }
                // Finding no usable entries counts as a failed load even though the file was read.
                if (Entries.Count == 0)
                {
                    VoiceoverPlugin.Log.LogError("index.json was read but no clip entries were found.");
                    return false;
                }
                VoiceoverPlugin.Log.LogInfo("Voice bank ready: " + Entries.Count + " clips, language " + Language + ", missing OGG files: " + missing + ", recovered paths: " + recovered + ".");
                if (recovered > 0) VoiceoverPlugin.Log.LogWarning("[voicebank] Recovered " + recovered + " OGG path(s) from a flattened/non-standard package layout.");
                if (missing > 0) VoiceoverPlugin.Log.LogWarning("Some entries point to missing OGG files. Those lines will be skipped instead of crashing.");
                return true;
            }
            catch (Exception exception)
            {
                VoiceoverPlugin.Log.LogError("Could not read voice index: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Maps bare OGG file names to full paths under root, dropping any name that occurs more
        /// than once. For example, a.ogg found three times is added, removed on the second hit and
        /// recorded as ambiguous, then skipped on the third. A scan error returns whatever was
        /// gathered before it.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> BuildOggLookup(string root)
        {
            System.Collections.Generic.Dictionary<string, string> lookup = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            System.Collections.Generic.HashSet<string> ambiguous = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string[] files = Directory.GetFiles(root, "*.ogg", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    string name = Path.GetFileName(files[i]);
                    if (ambiguous.Contains(name)) continue;
                    string existing;
                    if (lookup.TryGetValue(name, out existing))
                    {
                        // A same name in two voice families is ambiguous; never pick one by luck.
                        lookup.Remove(name);
                        ambiguous.Add(name);
                        continue;
                    }
                    lookup[name] = files[i];
                }
            }
            catch (Exception exception) { VoiceoverPlugin.Log.LogDebug("Could not build OGG lookup: " + exception.Message); }
            return lookup;
        }

        /// <summary>
        /// Builds a regex for the field name, escaped, on every call and returns the first
        /// case-insensitive string match in the block, unescaped, or null if the field is absent or
        /// not a string.
        /// </summary>
        private static string ReadJsonField(string block, string name)
        {
            System.Text.RegularExpressions.Regex pattern = new System.Text.RegularExpressions.Regex("\\\"" + System.Text.RegularExpressions.Regex.Escape(name) + "\\\"\\s*:\\s*\\\"(?<v>(?:\\\\.|[^\\\"])*)\\\"", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            System.Text.RegularExpressions.Match match = pattern.Match(block);
            if (!match.Success) return null;
            return JsonUnescape(match.Groups["v"].Value);
        }

        private static string JsonUnescape(string s)
        {
            if (s == null || s.IndexOf('\\') < 0) return s;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                if (n == 'n') sb.Append('\n');
                else if (n == 'r') sb.Append('\r');
                else if (n == 't') sb.Append('\t');
                else if (n == 'b') sb.Append('\b');
                else if (n == 'f') sb.Append('\f');
                else if (n == '\\') sb.Append('\\');
                else if (n == '/') sb.Append('/');
                else if (n == '"') sb.Append('"');
                else if (n == 'u' && i + 4 < s.Length)
                {
                    int code;
                    if (int.TryParse(s.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out code))
                    { sb.Append((char)code); i += 4; }
                    else sb.Append(n);
                }
                else sb.Append(n);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same trimming and lowercasing as loading, so lookups match regardless of case
        /// or surrounding spaces.
        /// </summary>
        internal static bool Contains(string key) { return !string.IsNullOrEmpty(key) && Entries.ContainsKey(Normalize(key)); }

        /// <summary>
        /// Tries the whole trimmed text as a key, then the text without a leading $, then only the
        /// last $token found. For example, "$a hi $b" fails the first two tries and then tests b
        /// alone. The resolved key comes back normalized, and each hit or miss is passed to
        /// LogToken.
        /// </summary>
        internal static bool TryResolve(string raw, string source, out string key)
        {
            key = null;
            if (string.IsNullOrEmpty(raw)) return false;
            string trimmed = raw.Trim();
            if (trimmed.Length == 0) return false;

            if (Lookup(trimmed, out key)) { LogToken(key, source, true); return true; }
            if (trimmed[0] == '$' && Lookup(trimmed.Substring(1), out key)) { LogToken(key, source, true); return true; }

            // Last reference token wins.
            System.Text.RegularExpressions.MatchCollection tokens = TokenPattern.Matches(trimmed);
            if (tokens.Count > 0)
            {
                string last = tokens[tokens.Count - 1].Groups[1].Value;
                if (Lookup(last, out key)) { LogToken(key, source, true); return true; }
                LogToken(last, source, false);
            }
            return false;
        }

        /// <summary>
        /// Looks for a per-speaker variant named key__voice, e.g. greet with voice female tries
        /// greet__female. The key is returned unchanged when no voice is known or no such variant
        /// exists.
        /// </summary>
        internal static string ForSpeaker(string key, GameObject talker)
        {
            string voice = SpeakerVoice.For(talker);
            if (string.IsNullOrEmpty(voice)) return key;
            string variant = Normalize(key + "__" + voice);
            return Entries.ContainsKey(variant) ? variant : key;
        }

        private static bool Lookup(string candidate, out string key)
        {
            key = null;
            if (string.IsNullOrEmpty(candidate)) return false;
            string normalized = Normalize(candidate);
            if (!Entries.ContainsKey(normalized)) return false;
            key = normalized;
            return true;
        }

        /// <summary>
        /// File existence is rechecked at call time: AbsoluteFile first, then Root plus File. Null
        /// comes back when neither exists, so callers get null instead of an exception for deleted
        /// files.
        /// </summary>
        internal static string GetPath(string key)
        {
            VoiceEntry e;
            if (string.IsNullOrEmpty(key) || !Entries.TryGetValue(Normalize(key), out e)) return null;
            if (!string.IsNullOrEmpty(e.AbsoluteFile) && File.Exists(e.AbsoluteFile)) return e.AbsoluteFile;
            string p = Path.Combine(e.Root, e.File);
            return File.Exists(p) ? p : null;
        }

        /// <summary>
        /// Lazily yields keys that start with any of the three prefixes, each key at most once
        /// thanks to the break. It stops as soon as limit keys are produced, so it never yields
        /// more than limit, and order follows dictionary enumeration.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> PreloadKeys(int limit)
        {
            if (limit <= 0) yield break;
            string[] greetings = new string[] { "tutorial_", "npc_haldor_greet", "npc_hildir_greet" };
            int added = 0;
            foreach (System.Collections.Generic.KeyValuePair<string, VoiceEntry> pair in Entries)
            {
                for (int i = 0; i < greetings.Length; i++)
                {
                    if (!pair.Key.StartsWith(greetings[i], StringComparison.OrdinalIgnoreCase)) continue;
                    yield return pair.Key;
                    added++;
                    break;
                }
                if (added >= limit) yield break;
            }
        }

        /// <summary>
        /// Throws on null, so every caller checks for null or empty before normalizing.
        /// </summary>
        private static string Normalize(string key) { return key.Trim().ToLowerInvariant(); }

        /// <summary>
        /// Only active when the LogTokens setting is on. The hit: or miss: prefix lets one token be
        /// logged once as a hit and once as a miss per Load, and a null source prints as ?.
        /// </summary>
        private static void LogToken(string token, string source, bool hit)
        {
            if (VoiceoverPlugin.LogTokens == null || !VoiceoverPlugin.LogTokens.Value || string.IsNullOrEmpty(token)) return;
            string id = (hit ? "hit:" : "miss:") + token;
            if (!Logged.Add(id)) return;
            VoiceoverPlugin.Log.LogInfo("[token " + (hit ? "hit" : "miss") + "] " + token + " (" + (source ?? "?") + ")");
        }
    }

    internal sealed class LineRule
    {
        internal string Section;
        internal string Subcategory;
        internal bool Enabled;
    }
}
