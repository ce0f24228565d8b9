/*
 * Tests of single voice jobs, from a game text hook to a playing AudioSource. They check where
 * each kind of line plays and how: 3D on the NPC through SFX, or flat through GUI for dreams, HUD
 * messages and text viewers. They also check what stops a line, how ravens pick their variant, how
 * text resolves to a bank key, and that repeated or superseded requests stay silent.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ValheimRussianVoiceover.Tests
{
    public class VoiceJobTests
    {
        [Fact]
        public void NpcLinePlaysIn3DOnTalkerAndClearsStopIt()
        {
            using (GameSession game = new GameSession("[Playback]", "Volume = 0.8").Start())
            {
                GameObject haldor = game.Talker("haldor");
                game.Say(haldor, "$npc_haldor_greet1");
                AudioSource source = game.Playing("npc_haldor_greet1");
                // An NPC line's source is parented to the talker, fully 3D, at the configured 0.8
                // volume, with the 30 passed to SetNpcText as its maxDistance.
                Assert.Same(haldor.transform, source.transform.parent);
                Assert.Equal(1f, source.spatialBlend);
                Assert.Equal(0.8f, source.volume);
                Assert.Equal(30f, source.maxDistance);
                Assert.Equal("SFX", source.outputAudioMixerGroup.name);

                // Clearing that one NPC text stops its voice.
                game.Chat.ClearNpcText(game.Chat.m_npcTexts[0]);
                Assert.Equal(0, game.PlayingCount());

                // Text without the leading $ still resolves to the same key.
                game.Say(haldor, "npc_haldor_greet1");
                Assert.NotNull(game.Playing("npc_haldor_greet1"));
                game.Chat.ClearAllNpcTexts();
                Assert.Equal(0, game.PlayingCount());
            }
        }

        [Fact]
        public void RavensGetTheirVariantAndNothingPlaysWhileHudIsHidden()
        {
            using (GameSession game = new GameSession().Start())
            {
                // The same token from two ravens: m_isMunin chooses the __hugin or __munin key,
                // and the plain key is not played.
                game.Say(game.Talker("hugin", false), "$tutorial_hammer_text");
                game.Say(game.Talker("munin", true), "$tutorial_hammer_text");
                Assert.NotNull(game.Playing("tutorial_hammer_text__hugin"));
                Assert.NotNull(game.Playing("tutorial_hammer_text__munin"));
                Assert.Null(game.Playing("tutorial_hammer_text"));

                // While the user has hidden the HUD, a new NPC line is not voiced.
                game.Game.GetComponent<Hud>().m_userHidden = true;
                game.Say(game.Talker("dverger"), "$npc_dverger_talk1");
                Assert.Null(game.Playing("npc_dverger_talk1"));
            }
        }

        [Fact]
        public void DreamPlaysFlatFadingInOverDreamFadeIn()
        {
            using (GameSession game = new GameSession().Start())
            {
                DreamTexts dreams = game.Game.GetComponent<DreamTexts>();
                DreamTexts.DreamText dream = new DreamTexts.DreamText();
                dream.m_text = "$dream_wolves";
                dreams.m_texts = new List<DreamTexts.DreamText> { dream };
                // With a one-entry list the random pick is always this dream; one frame starts it
                // at near-zero volume.
                dreams.GetRandomDreamText();
                game.Run(0.02f);
                AudioSource source = game.Playing("dream_wolves");
                Assert.Equal(0f, source.spatialBlend);
                Assert.Equal("GUI", source.outputAudioMixerGroup.name);
                Assert.True(source.volume < 0.05f);
                // The checks fit a fade of about 1.5 s: roughly 0.74 s in, the volume is near
                // half, and a second later it is at full.
                game.Run(0.72f);
                Assert.InRange(source.volume, 0.45f, 0.55f);
                game.Run(1f);
                Assert.Equal(1f, source.volume);
            }
        }

        [Fact]
        public void HudMessagePlaysFlatUnlessVoiceMessagesIsOff()
        {
            using (GameSession game = new GameSession().Start())
            {
                game.Game.GetComponent<MessageHud>().ShowMessage(MessageHud.MessageType.Center, "$msg_newday");
                game.Run(0.1f);
                Assert.Equal(0f, game.Playing("msg_newday").spatialBlend);
            }
            // A second session with VoiceMessages = false shows the same message staying silent.
            using (GameSession game = new GameSession("[Playback]", "VoiceMessages = false").Start())
            {
                game.Game.GetComponent<MessageHud>().ShowMessage(MessageHud.MessageType.Center, "$msg_newday");
                game.Run(0.1f);
                Assert.Equal(0, game.PlayingCount());
            }
        }

        [Fact]
        public void TextPlaysFlatAndHideStopsItUnlessTheIntroShowsAndAMenuDucksIt()
        {
            using (GameSession game = new GameSession().Start())
            {
                game.Viewer.ShowText(TextViewer.Style.Rune, "rune", "$rune_forest1", false);
                game.Run(0.1f);
                AudioSource source = game.Playing("rune_forest1");
                Assert.Equal(0f, source.spatialBlend);
                // An open menu ducks text playback: after two frames the volume is 0.178 to three
                // decimals, and closing the menu brings it back to 1.
                game.Game.GetComponent<Menu>().m_visible = true;
                game.Run(0.04f);
                Assert.Equal(0.178f, source.volume, 3);
                game.Game.GetComponent<Menu>().m_visible = false;
                game.Run(0.04f);
                Assert.Equal(1f, source.volume);
                // Hiding a normal text viewer stops its voice at once.
                game.Viewer.Hide();
                Assert.False(source.isPlaying);

                // With the Intro style, Hide leaves the voice playing and only HideIntro stops it;
                // the assertions read the earlier source, so the replay uses that same source.
                game.Viewer.ShowText(TextViewer.Style.Intro, "intro", "$rune_forest1", false);
                game.Run(0.1f);
                game.Viewer.Hide();
                Assert.True(source.isPlaying);
                game.Viewer.HideIntro();
                Assert.False(source.isPlaying);
            }
        }

        [Fact]
        public void ResolveTriesWholeTextThenWithoutDollarThenLastToken()
        {
            using (GameSession game = new GameSession().Start())
            {
                // A two-word key containing $, a plain key and a hyphenated key, one for each
                // resolution step.
                string root = game.Bank("voices", new string[] { "hail $friend=a.ogg", "friend=b.ogg", "greet-1=c.ogg" });
                Assert.True(VoiceBank.Load(System.IO.Path.Combine(root, "voices")));
                string key;
                // The whole text is trimmed and lowercased before the first lookup, so "  Hail
                // $Friend " matches "hail $friend".
                Assert.True(VoiceBank.TryResolve("  Hail $Friend ", "test", out key));
                Assert.Equal("hail $friend", key);
                // No whole-text match, so the $ is dropped; the hyphen stays part of the key.
                Assert.True(VoiceBank.TryResolve("$greet-1", "test", out key));
                Assert.Equal("greet-1", key);
                // Only the last $ token is tried, with the trailing ! dropped, so friend matches;
                // in the next case the last token is unknown, and the earlier friend is not tried,
                // so resolution fails.
                Assert.True(VoiceBank.TryResolve("Say $unknown to $friend!", "test", out key));
                Assert.Equal("friend", key);
                Assert.False(VoiceBank.TryResolve("$friend and $unknown", "test", out key));
            }
        }

        [Fact]
        public void SameLineWithin50MillisecondsIsIgnored()
        {
            using (GameSession game = new GameSession().Start())
            {
                MessageHud hud = game.Game.GetComponent<MessageHud>();
                // The first message plays for one frame and is then hidden; the repeat 20 ms later
                // falls inside the 50 ms window and stays silent, while the one after another 40
                // ms plays.
                hud.ShowMessage(MessageHud.MessageType.Center, "$msg_newday");
                game.Run(0.02f);
                game.Viewer.Hide();
                hud.ShowMessage(MessageHud.MessageType.Center, "$msg_newday");
                game.Run(0.02f);
                Assert.Equal(0, game.PlayingCount());
                game.Run(0.04f);
                hud.ShowMessage(MessageHud.MessageType.Center, "$msg_newday");
                game.Run(0.02f);
                Assert.NotNull(game.Playing("msg_newday"));
            }
        }

        [Fact]
        public void SlowerEarlierLoadNeverPlaysOverNewerRequest()
        {
            using (GameSession game = new GameSession().Start())
            {
                GameObject haldor = game.Talker("haldor");
                // Two lines for one talker in the same frame: only the newer line may play, yet
                // the older clip still finishes loading into the cache.
                game.Chat.SetNpcText(haldor, Vector3.zero, 20f, 10f, "haldor", "$npc_dverger_talk1", false);
                game.Chat.SetNpcText(haldor, Vector3.zero, 20f, 10f, "haldor", "$npc_haldor_greet1", false);
                game.Run(0.1f);
                Assert.NotNull(game.Playing("npc_haldor_greet1"));
                Assert.Null(game.Playing("npc_dverger_talk1"));
                Assert.True(GameSession.Cached("npc_dverger_talk1"));
            }
        }
    }
}
