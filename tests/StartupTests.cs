/*
 * Startup tests. One checks that a first start loads the ten-clip Russian bank, reports full
 * Harmony coverage, writes the config with volume 1 and a true switch for every bank entry, and
 * preloads Haldor's greeting. The other edits the volume between a stop and a restart and checks
 * that both the setting and a new voice follow it.
 */
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace ValheimRussianVoiceover.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartLoadsBankWritesConfigsPatchesHooksAndPreloads()
        {
            using (GameSession game = new GameSession().Start())
            {
                Assert.Contains("Voice bank ready: 10 clips, language Russian, missing OGG files: 0", game.Log);
                Assert.Contains("Harmony coverage: 8/8", game.Log);
                Assert.Contains("Volume = 1", File.ReadAllText(GameSession.PluginConfig));
                string switches = File.ReadAllText(GameSession.Switches);
                foreach (VoiceEntry entry in VoiceBank.AllEntries) Assert.Contains(entry.Key + " = true", switches);
                Assert.True(GameSession.Cached("npc_haldor_greet1"));
            }
        }

        [Fact]
        public void ValueEditedInConfigIsReadAtNextStart()
        {
            using (GameSession game = new GameSession().Start())
            {
                // Stopping first makes the change a startup read, not a live reload.
                game.Stop();
                GameSession.Edit(GameSession.PluginConfig, "Volume = 1", "Volume = 0.5");
                game.Start();
                Assert.Equal(0.5f, VoiceoverPlugin.Volume.Value);
                game.Say(game.Talker("haldor"), "$npc_haldor_greet1");
                Assert.Equal(0.5f, game.Playing("npc_haldor_greet1").volume);
            }
        }
    }
}
