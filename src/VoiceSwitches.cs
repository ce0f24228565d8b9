/*
 * Keeps a switch file that the user can edit to turn voice lines off by category, by subcategory
 * or one line at a time, and answers IsEnabled for the player. Initialize rebuilds the file from
 * the known clip list when it is missing or lacks any indexed key, keeping earlier true/false
 * choices. It then parses the file into Values, which holds every boolean key, and Rules, which
 * holds one entry per VoiceBank key with its section and subcategory. Tick polls the file's write
 * time about once a second and parses it again on change, so edits reach new playback requests
 * without a restart. SpeakerVoice separately tells the two ravens apart by reading a game field
 * through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;

namespace ValheimRussianVoiceover
{
    internal static class VoiceSwitches
    {
        /// <summary>
        /// Every boolean key in the file, including the category and subcategory switches, compared
        /// case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, bool> Values = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds only keys that VoiceBank knows, each with the section and subcategory it appeared
        /// under.
        /// </summary>
        private static readonly Dictionary<string, LineRule> Rules = new Dictionary<string, LineRule>(StringComparer.OrdinalIgnoreCase);
        private static string _path;
        private static DateTime _stamp;
        private static float _nextCheck;
        private static List<VoiceEntry> _entries = new List<VoiceEntry>();

        internal static void Initialize(ICollection<VoiceEntry> entries)
        {
            _entries = new List<VoiceEntry>(entries);
            _path = Path.Combine(Paths.ConfigPath, "ValheimVoiceControls.cfg");
            EnsureCanonicalConfig();
            Reload(false);
        }

        internal static void Tick()
        {
            if (UnityEngine.Time.realtimeSinceStartup < _nextCheck) return;
            // Schedules the next check one real-time second ahead, so the file is checked at most
            // once per second.
            _nextCheck = UnityEngine.Time.realtimeSinceStartup + 1f;
            try
            {
                // A deleted file yields MinValue, which differs from the stored stamp, so Reload
                // runs and regenerates the file.
                DateTime stamp = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
                if (stamp != _stamp) Reload(true);
            }
            catch (Exception exception) { VoiceoverPlugin.Log.LogWarning("Could not reload voice switches: " + exception.Message); }
        }

        internal static bool IsEnabled(string key)
        {
            if (String.IsNullOrEmpty(key)) return false;
            LineRule rule;
            // Keys that are absent from the file are enabled by default.
            if (!Rules.TryGetValue(key, out rule)) return true;
            bool value;
            // A parent switch set to false wins over the line's own value, so "Dvergers = false"
            // silences every line in that section even if each line is true.
            if (!String.IsNullOrEmpty(rule.Section) && Values.TryGetValue(rule.Section, out value) && !value) return false;
            if (!String.IsNullOrEmpty(rule.Subcategory) && Values.TryGetValue(rule.Subcategory, out value) && !value) return false;
            return rule.Enabled;
        }

        /// <summary>
        /// Both tables are cleared once the file is read, so a key removed from the file falls back
        /// to enabled instead of keeping its old value, and a failed read keeps the old switches.
        /// </summary>
        private static void Reload(bool announce)
        {
            if (!File.Exists(_path)) EnsureCanonicalConfig();
            string[] lines = File.ReadAllLines(_path, Encoding.UTF8);
            Values.Clear();
            Rules.Clear();
            string section = null; string subcategory = null;
            foreach (string raw in lines)
            {
                string cleanLine = raw.Trim();
                if (cleanLine.Length == 0 || cleanLine[0] == '#' || cleanLine[0] == ';') continue;
                // A header starts a new section and clears the subcategory.
                if (cleanLine[0] == '[' && cleanLine[cleanLine.Length - 1] == ']') { section = cleanLine.Substring(1, cleanLine.Length - 2).Trim(); subcategory = null; continue; }
                int split = cleanLine.IndexOf('=');
                if (split <= 0) continue;
                string key = cleanLine.Substring(0, split).Trim();
                string valueText = cleanLine.Substring(split + 1).Trim();
                bool value;
                // Values that are not true or false in some letter case are skipped, as if the
                // line were absent.
                if (!Boolean.TryParse(valueText, out value)) continue;
                Values[key] = value;
                // A key that is not a clip and does not repeat the section name becomes the
                // subcategory for the lines after it. In the Dvergers section, "Dverger Rogue =
                // true" makes the following lines children of Dverger Rogue.
                if (VoiceBank.Contains(key))
                {
                    LineRule rule = new LineRule();
                    rule.Section = section;
                    rule.Subcategory = subcategory;
                    rule.Enabled = value;
                    Rules[key] = rule;
                }
                else if (!String.Equals(key, section, StringComparison.OrdinalIgnoreCase))
                    subcategory = key;
            }
            // The stamp is taken after reading, so the next Tick does not reload content that has
            // already been read.
            _stamp = File.GetLastWriteTimeUtc(_path);
            if (announce) VoiceoverPlugin.Log.LogInfo("Voice switches reloaded. Changes apply to new playback requests.");
            else VoiceoverPlugin.Log.LogInfo("Voice switches ready: " + Rules.Count + "/" + VoiceBank.Count + " indexed lines. Configuration: " + _path);
        }

        private static void EnsureCanonicalConfig()
        {
            // The file is left untouched only when it exists and already names every indexed clip.
            // With 300 clips and one key missing, the whole file is rewritten.
            Dictionary<string, bool> old = ReadRawValues(_path); int known = 0; foreach (string key in old.Keys) if (VoiceBank.Contains(key)) known++;
            if (File.Exists(_path) && known == VoiceBank.Count) return;
            try
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                // The new content goes to a temporary file first and is then swapped in, so an
                // exception while writing leaves the existing file in place.
                string tmp = _path + ".tmp";
                using (StreamWriter writer = new StreamWriter(tmp, false, new UTF8Encoding(false)))
                {
                    writer.WriteLine("# Valheim Russian Voiceover — Valheim Voice Controls");
                    writer.WriteLine("# true = enabled, false = disabled");
                    writer.WriteLine("# A category set to false disables every subcategory and every individual line inside it.");
                    writer.WriteLine("# A subcategory set to false disables every individual line inside that subcategory.");
                    writer.WriteLine("# Individual line switches apply only when their category/subcategory parents are enabled.");
                    writer.WriteLine("# All settings are true by default.");
                    writer.WriteLine();
                    WriteSimple(writer, "Haldor", "Haldor", old);
                    WriteSimple(writer, "Hildir", "Hildir", old);
                    WriteSimple(writer, "Hugin", "Hugin", old);
                    WriteSimple(writer, "Munin", "Munin", old);
                    WriteGrouped(writer, "Dvergers", new string[]{"Dverger", "Dverger Rogue", "Dverger Mage"}, old);
                    WriteSimple(writer, "Fallen Viking", "Fallen Viking", old);
                    WriteSimple(writer, "Rune_stones", "Rune_stones", old);
                    WriteSimple(writer, "Fallen Warrior of the North", "Fallen Warrior of the North", old);
                    WriteGrouped(writer, "Dreams and Voices of the Dead", new string[]{"Dreams", "Voices of the Dead"}, old);
                    WriteSimple(writer, "Saga", "Saga", old);
                    WriteSimple(writer, "The Bog Witch", "The Bog Witch", old);
                }
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
                VoiceoverPlugin.Log.LogInfo("Voice switch configuration generated/updated for " + VoiceBank.Count + " indexed clips; existing boolean choices were preserved where possible.");
            }
            catch (Exception exception) { VoiceoverPlugin.Log.LogError("Could not generate voice switch configuration: " + exception); }
        }

        /// <summary>
        /// Collects every key = bool pair regardless of section; a read error is swallowed and the
        /// dictionary is returned as built so far.
        /// </summary>
        private static Dictionary<string, bool> ReadRawValues(string path)
        {
            Dictionary<string, bool> result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(path)) return result;
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string clean = raw.Trim();
                    if (clean.Length == 0 || clean[0] == '#' || clean[0] == ';' || clean[0] == '[') continue;
                    int split = clean.IndexOf('='); if (split <= 0) continue;
                    string key = clean.Substring(0, split).Trim(); bool value;
                    if (Boolean.TryParse(clean.Substring(split + 1).Trim(), out value)) result[key] = value;
                }
            }
            catch {}
            return result;
        }

        private static bool OldValue(Dictionary<string, bool> old, string key)
        {
            // Keys that are not in the old file default to true, so new clips appear enabled.
            bool value; return !old.TryGetValue(key, out value) || value;
        }

        /// <summary>
        /// Writes a section header, a switch with the same name (which Reload does not take as a
        /// subcategory), and one line per clip whose voice matches.
        /// </summary>
        private static void WriteSimple(StreamWriter w, string section, string voice, Dictionary<string, bool> old)
        {
            w.WriteLine("[" + section + "]");
            w.WriteLine(section + " = " + OldValue(old, section).ToString().ToLowerInvariant());
            w.WriteLine();
            WriteVoiceLines(w, voice, old);
            w.WriteLine();
        }

        /// <summary>
        /// Each voice name is written as a switch line just before its clips, and Reload then reads
        /// it as the subcategory for those clips.
        /// </summary>
        private static void WriteGrouped(StreamWriter w, string section, string[] voices, Dictionary<string, bool> old)
        {
            w.WriteLine("[" + section + "]");
            w.WriteLine(section + " = " + OldValue(old, section).ToString().ToLowerInvariant());
            w.WriteLine();
            for (int p = 0; p < voices.Length; p++)
            {
                string name = voices[p];
                w.WriteLine(name + " = " + OldValue(old, name).ToString().ToLowerInvariant());
                WriteVoiceLines(w, name, old);
                w.WriteLine();
            }
            w.WriteLine();
        }

        private static void WriteVoiceLines(StreamWriter w, string voice, Dictionary<string, bool> old)
        {
            List<string> keys = new List<string>();
            // Voice names match case-insensitively, and the keys are sorted with the same
            // comparer, so a regenerated file keeps a stable order.
            for (int p = 0; p < _entries.Count; p++) if (String.Equals(_entries[p].Voice, voice, StringComparison.OrdinalIgnoreCase)) keys.Add(_entries[p].Key);
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            for (int p = 0; p < keys.Count; p++) w.WriteLine(keys[p] + " = " + OldValue(old, keys[p]).ToString().ToLowerInvariant());
        }
    }

    /// <summary>
    /// Tells Munin from Hugin for a talker by finding the game's Raven component through reflection
    /// and reading its m_isMunin flag.
    /// </summary>
    internal static class SpeakerVoice
    {
        private static Type _ravenType;
        private static System.Reflection.FieldInfo _isMunin;

        internal static string For(UnityEngine.GameObject talker)
        {
            if (talker == null) return null;
            try {
                // The type and the field are cached after the first successful lookup; a failed
                // lookup leaves them null, so the next call tries again.
                if (_ravenType == null) _ravenType = ReflectionSafe.TypeByName("Raven");
                if (_ravenType == null) return null;
                UnityEngine.Component raven = talker.GetComponent(_ravenType); if (raven == null) return null;
                if (_isMunin == null) _isMunin = ReflectionSafe.Field(_ravenType, "m_isMunin", false); if (_isMunin == null) return null;
                object value = _isMunin.GetValue(raven);
                // Returns "munin" only for a boxed true. A false or null flag gives "hugin", and
                // any exception gives null.
                return value is bool && (bool)value ? "munin" : "hugin";
            } catch { return null; }
        }
    }
}
