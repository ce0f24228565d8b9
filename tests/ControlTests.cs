/*
 * Integration tests for how the plug-in is controlled. Each test opens a GameSession that starts
 * the plug-in, runs frames by hand and reads the captured console log. They cover the per-line
 * switch file being generated, kept across restarts and re-read after an edit while running, and
 * Russian Bog Witch text registered through Jotunn. They also cover playback standing down when
 * disabled or beside an assembly named AudioDialogues, clip cache eviction and shared loads,
 * shutdown, the token log and voice bank folder resolution. Every test disposes its session, so
 * the static plug-in state the tests share is torn down before the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ValheimRussianVoiceover.Tests
{
    public class ControlTests
    {
        [Fact]
        public void SwitchesAreGeneratedKeptAndReloadedAfterAnEdit()
        {
            using (GameSession game = new GameSession().Start())
            {
                // The switch file is written on first start; the regexes expect each group header,
                // then a switch for the group itself, then its member keys, in that order.
                string text = File.ReadAllText(GameSession.Switches);
                Assert.Matches(@"\[Haldor\]\s+Haldor = true\s+npc_haldor_greet1 = true", text);
                Assert.Matches(@"\[Dvergers\]\s+Dvergers = true\s+Dverger = true\s+npc_dverger_talk1 = true", text);
                // Stopping before the edit makes the next Start read the changed file as a fresh
                // load rather than a live reload.
                game.Stop();
                // Turns the Haldor group off and deletes the rune_forest1 switch outright; the
                // restart is expected to write the missing key back as true while keeping the
                // user's false.
                File.WriteAllText(GameSession.Switches, text.Replace("Haldor = true", "Haldor = false").Replace("rune_forest1 = true", string.Empty));
                game.Start();
                Assert.Contains("rune_forest1 = true", File.ReadAllText(GameSession.Switches));
                GameObject haldor = game.Talker("haldor");
                game.Say(haldor, "$npc_haldor_greet1");
                // Haldor's greeting is silent because its group switch is false, even though the
                // line's own switch is still true.
                Assert.Equal(0, game.PlayingCount());

                // Edits made while running go through Edit so the write time moves forward; the
                // 1.1 s run then gives the plug-in time to notice the change and reload.
                GameSession.Edit(GameSession.Switches, "Haldor = false", "Haldor = true");
                GameSession.Edit(GameSession.Switches, "Dverger = true", "Dverger = false");
                GameSession.Edit(GameSession.Switches, "tutorial_hammer_text__munin = true", "tutorial_hammer_text__munin = false");
                game.Run(1.1f);
                game.Say(haldor, "$npc_haldor_greet1");
                // Dverger off silences this talker and the munin switch off silences the raven
                // variant, so only Haldor's line should be left playing.
                game.Say(game.Talker("dverger"), "$npc_dverger_talk1");
                game.Say(game.Talker("munin", true), "$tutorial_hammer_text");
                Assert.NotNull(game.Playing("npc_haldor_greet1"));
                Assert.Equal(1, game.PlayingCount());
            }
        }

        [Fact]
        public void BogWitchTextIsRegisteredInRussianThroughJotunn()
        {
            using (GameSession game = new GameSession().Start())
            {
                // The count of 18 appears both in the log line and as the size of Jotunn's Russian
                // table, so that table holds exactly these lines.
                Assert.Contains("Registered 18 Russian Bog Witch text lines through Jotunn.", game.Log);
                IReadOnlyDictionary<string, string> russian = LocalizationManager.Instance.GetLocalization().GetTranslations("Russian");
                Assert.Equal(18, russian.Count);
                Assert.Equal("Кх!", russian["npc_bogwitch_random_greet1"]);
            }
        }

        [Fact]
        public void PlaybackStandsDownWhenDisabledOrAudioDialoguesIsLoaded()
        {
            // With Enabled = false the text registration and the switch file still happen, but no
            // VoiceoverHost exists, no patch is logged and speech stays silent.
            using (GameSession game = new GameSession("[Playback]", "Enabled = false").Start())
            {
                Assert.Contains("Registered 18 Russian Bog Witch text lines", game.Log);
                Assert.True(File.Exists(GameSession.Switches));
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<VoiceoverHost>());
                Assert.DoesNotContain("[patch]", game.Log);
                game.Say(game.Talker("haldor"), "$npc_haldor_greet1");
                Assert.Equal(0, game.PlayingCount());
            }
            // Held only weakly so the test can prove afterwards that the plug-in kept no reference
            // to the assembly.
            WeakReference dialogues;
            using (GameSession game = new GameSession())
            {
                // The assembly is built in a separate non-inlined method so no local in this frame
                // keeps it reachable.
                dialogues = StartBesideAudioDialogues(game);
                Assert.Contains("AudioDialogues is also loaded", game.Log);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<VoiceoverHost>());
                Assert.DoesNotContain("[patch]", game.Log);
            }
            // A RunAndCollect assembly can need several collections before it goes, so this
            // retries up to 50 rounds; a false IsAlive afterwards means nothing still refers to
            // it.
            for (int i = 0; i < 50 && dialogues.IsAlive; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); }
            Assert.False(dialogues.IsAlive);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference StartBesideAudioDialogues(GameSession game)
        {
            // A collectible dynamic assembly with the name AudioDialogues is defined before Start,
            // so the plug-in's startup check already finds it loaded.
            AssemblyBuilder assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("AudioDialogues"), AssemblyBuilderAccess.RunAndCollect);
            game.Start();
            return new WeakReference(assembly);
        }

        [Fact]
        public void CacheEvictsLeastRecentlyUsedIdleClipSharesLoadsAndSkipsNonOgg()
        {
            // A cache of 8 is overflowed by the keys requested below; the expected survivors show
            // the rule: hildir and the plain hammer text, the oldest idle entries, are evicted,
            // while Haldor's line, still playing, and the later hugin variant stay.
            using (GameSession game = new GameSession("[Performance]", "CacheSize = 8").Start())
            {
                game.Say(game.Talker("haldor"), "$npc_haldor_greet1");
                // Each Cached call is itself a request, and the 0.02 s gaps give the three keys a
                // clear last-use order: hildir, then the plain hammer text, then hugin.
                foreach (string key in new string[] { "npc_hildir_greet1", "tutorial_hammer_text", "tutorial_hammer_text__hugin" })
                {
                    Assert.True(GameSession.Cached(key));
                    game.Run(0.02f);
                }
                List<AudioClip> shared = new List<AudioClip>();
                // Two requests for one key before it has loaded must share a single load: both
                // callbacks get the same clip and only one AudioClip named dream_wolves exists.
                ClipCache.Request("dream_wolves", shared.Add);
                ClipCache.Request("dream_wolves", shared.Add);
                foreach (string key in new string[] { "tutorial_hammer_text__munin", "npc_dverger_talk1", "rune_forest1", "msg_newday", "npc_bogwitch_random_greet1" })
                    ClipCache.Request(key, delegate(AudioClip clip) { });
                game.Run(0.1f);
                Assert.Equal(2, shared.Count);
                Assert.Same(shared[0], shared[1]);
                Assert.Single(UnityEngine.Object.FindObjectsOfType<AudioClip>(), delegate(AudioClip clip) { return clip.name == "dream_wolves"; });
                Assert.True(GameSession.Cached("npc_haldor_greet1"));
                Assert.False(GameSession.Cached("npc_hildir_greet1"));
                Assert.False(GameSession.Cached("tutorial_hammer_text"));
                Assert.True(GameSession.Cached("tutorial_hammer_text__hugin"));

                // The bank entry points to a file holding text rather than Ogg data; Load still
                // succeeds, and the failure only shows when the clip is loaded for playback, as a
                // warning naming the key with nothing played.
                Assert.True(VoiceBank.Load(Path.Combine(game.Bank("voices", new string[] { "broken=bad.ogg" }, "voices/bad.ogg"), "voices")));
                game.Say(game.Talker("hildir"), "$broken");
                Assert.Contains("[Warning: Valheim Russian Voiceover] Could not load 'broken'", game.Log);
                Assert.Null(game.Playing("broken"));
            }
        }

        [Fact]
        public void ShutdownUnpatchesStopsVoicesAndEmptiesCache()
        {
            using (GameSession game = new GameSession().Start())
            {
                GameObject haldor = game.Talker("haldor");
                game.Say(haldor, "$npc_haldor_greet1");
                // A centre HUD message adds a second voice so Stop has two sources to silence.
                game.Game.GetComponent<MessageHud>().ShowMessage(MessageHud.MessageType.Center, "$msg_newday");
                game.Run(0.1f);
                Assert.Equal(2, game.PlayingCount());
                // Destroying the loader object is the shutdown path; afterwards nothing plays, the
                // cache is empty, and a new NPC line stays silent, which shows the patches are
                // gone.
                game.Stop();
                Assert.Equal(0, game.PlayingCount());
                Assert.False(GameSession.Cached("npc_haldor_greet1"));
                game.Say(haldor, "$npc_dverger_talk1");
                Assert.Equal(0, game.PlayingCount());
            }
        }

        [Fact]
        public void TokenLogNamesEachHitAndMissOnce()
        {
            using (GameSession game = new GameSession("[Diagnostics]", "LogTokens = true").Start())
            {
                GameObject haldor = game.Talker("haldor");
                // Each line is said twice, yet the regexes expect one hit and one miss entry, so a
                // token already logged is not logged again.
                for (int i = 0; i < 2; i++)
                {
                    game.Say(haldor, "$npc_haldor_greet1");
                    game.Say(haldor, "$no_such_line");
                }
                Assert.Single(Regex.Matches(game.Log, @"\[token hit\] npc_haldor_greet1 "));
                Assert.Single(Regex.Matches(game.Log, @"\[token miss\] no_such_line "));
            }
        }

        [Fact]
        public void ResolveRootFindsStandardFlattenedNestedAndRecoveredLayouts()
        {
            using (GameSession game = new GameSession().Start())
            {
                string[] clips = new string[] { "line=line.ogg" };
                // index.json goes under voices, under the root itself (Path.Combine with an empty
                // part returns root unchanged), under pack/voices and under pack/files/bank;
                // ResolveRoot must return the folder holding it and log the matching label.
                string[] layouts = new string[] { "voices", string.Empty, Path.Combine("pack", "voices"), Path.Combine("pack", "files", "bank") };
                string[] labels = new string[] { "Resolved standard layout", "Resolved flattened layout", "Resolved nested layout", "Recovered non-standard package layout" };
                for (int i = 0; i < layouts.Length; i++)
                {
                    string root = game.Bank(layouts[i], clips);
                    string expected = Path.Combine(root, layouts[i]);
                    Assert.Equal(expected, VoiceBank.ResolveRoot(root));
                    Assert.Contains(labels[i] + ": " + expected, game.Log);
                }
            }
        }

        [Fact]
        public void LoadRecoversMovedOggButNotANameInTwoFolders()
        {
            using (GameSession game = new GameSession().Start())
            {
                // index.json places both files under lines/, but the real files live elsewhere:
                // moved.ogg once under other/, and twice.ogg under both a/ and b/.
                string root = game.Bank("voices", new string[] { "moved=lines/moved.ogg", "twice=lines/twice.ogg" }, "voices/other/moved.ogg", "voices/a/twice.ogg", "voices/b/twice.ogg");
                Assert.True(VoiceBank.Load(Path.Combine(root, "voices")));
                Assert.Equal(Path.Combine(root, "voices", "other", "moved.ogg"), VoiceBank.GetPath("moved"));
                // A name found in two folders is ambiguous, so no path is recovered; the log
                // counts it as the one missing file and moved.ogg as the one recovery.
                Assert.Null(VoiceBank.GetPath("twice"));
                Assert.Contains("missing OGG files: 1, recovered paths: 1", game.Log);
            }
        }
    }
}
