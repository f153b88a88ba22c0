/*
 * Checks each scream path through the shared host's printed output: the hotkey plays a clip
 * locally and feeds it to the voice recorder until the duration ends, Saint Mandrake mode ticks
 * drowsiness onto nearby characters while master, the auto trigger sums ticked status gains in a
 * window, and immunity drops the player's drowsiness. Every setting change goes through With,
 * because the config entries are statics shared by the whole collection and a failed assert must
 * not leave them changed.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace MandrakeKing.Tests
{
    /// <summary>The scream, its Saint Mandrake aura, the auto trigger, the immunity and the clip name.</summary>
    [Collection("host")]
    public sealed class ScreamTests
    {
        /// <summary>
        /// Counted rather than searched for, so a second scream would show up as a count of 2.
        /// </summary>
        private const string Triggered = "[尖叫] 触发！";
        private readonly HostFixture _host;

        public ScreamTests(HostFixture host)
        {
            _host = host;
            _host.Reset();
        }

        /// <summary>
        /// Escapes the text so brackets and full-width punctuation match literally; matches are
        /// counted without overlap.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        /// <summary>
        /// Restores the old value in finally, so an assert that throws inside the action still
        /// leaves the entry as it was.
        /// </summary>
        private static void With<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value, Action action)
        {
            var old = entry.Value;
            entry.Value = value;
            try { action(); }
            finally { entry.Value = old; }
        }

        [Fact]
        public void HotkeyScreamPlaysLocallyAndBroadcastsThroughTheVoiceUntilItEnds()
        {
            // Both shows report the voice handler transmitting and the DSP bypassed, at the start
            // and 1 s in; local playback uses the 0.4 monitor gain.
            var during = _host.Run("key H", "show", "wait 1", "show");
            Assert.Contains("[Audio] play Mandrake_Scream (44100 samples, 1 ch, 44100 Hz) at (0.00, 0.00, 0.00), volume 0.40", during);
            Assert.Contains("source=AudioClip input=MandrakeScream (24000 samples, 2 ch, 48000 Hz) clip=MandrakeScream (24000 samples, 2 ch, 48000 Hz) loop=False rate=48000 transmit=True", during);
            Assert.Equal(2, Count(during, "voice handler: transmitting=True"));
            Assert.Equal(2, Count(during, "dsp: AEC=False Bypass=True"));

            // 1 s plus 2.2 s passes the 3 s duration, so the recorder is back on the looping
            // microphone with echo cancelling restored.
            var after = _host.Run("wait 2.2", "show");
            Assert.Contains("[尖叫] 结束", after);
            Assert.Contains("[语音注入] 已恢复麦克风模式", after);
            Assert.Contains("recorder: source=Microphone input=Microphone clip=none loop=True rate=48000 transmit=False", after);
            Assert.Contains("voice handler: transmitting=False", after);
            Assert.Contains("dsp: AEC=True Bypass=False", after);
        }

        [Fact]
        public void ScreamIgnoresASecondTriggerAndSkipsLocalPlaybackWithTheMonitorOff()
        {
            // The second H, 1 s in, lands during the 3 s scream and is ignored.
            var twice = _host.Run("key H", "wait 1", "key H", "wait 3");
            Assert.Equal(1, Count(twice, Triggered));

            With(Plugin.LocalMonitorEnabled, false, () =>
            {
                // With the monitor off nothing plays locally, yet the clip is still broadcast over
                // voice.
                var silent = _host.Run("key H", "wait 3.2");
                Assert.DoesNotContain("[Audio] play", silent);
                Assert.Contains("[语音广播] 已通过语音通道广播叫声", silent);
            });
        }

        [Fact]
        public void SaintMandrakePutsNearbyTeammatesToSleepAndTakesOffAsMuchPoison()
        {
            With(Plugin.PrankMode, 2, () =>
            {
                // Friend is inside the 20 m radius and Faraway is not. Twelve ticks at 0.25 s fill
                // the 3 s scream; at 5 per second this adds 3 × 5 = 15 of 100, shown as Drowsy
                // 0.15, and Friend's 0.1 poison is gone. The screaming player gets nothing.
                var output = _host.Run("status Friend Poison 0.1", "status Faraway Poison 0.1", "key H", "wait 3.5", "show");
                Assert.Equal(12, Count(output, "[药圣] tick: +1.2 昏睡"));
                Assert.Contains("[药圣] 结束", output);
                Assert.Contains("--- Friend: Drowsy 0.15\n", output.Replace("\r", ""));
                Assert.Contains("--- Faraway: Poison 0.1\n", output.Replace("\r", ""));
                Assert.Contains("--- Player: no statuses", output);
            });
        }

        [Fact]
        public void SaintMandrakeStopsAtOneFullBarAndChangesNobodyWhenNotMaster()
        {
            With(Plugin.PrankMode, 2, () => With(Plugin.SleepRatePerSecond, 100f, () =>
            {
                // At 100 per second each 0.25 s tick adds 25, so four ticks reach a full bar of 1
                // and ticking stops.
                var capped = _host.Run("key H", "wait 3.5", "show");
                Assert.Equal(4, Count(capped, "[药圣] tick: +25.0 昏睡"));
                Assert.Contains("--- Friend: Drowsy 1\n", capped.Replace("\r", ""));

                // Clears Friend's drowsiness so the non-master run starts from no statuses.
                _host.Reset();
                // Without master the mode prints one refusal and no ticks, and all three
                // characters stay clean.
                var notMaster = _host.Run("master off", "key H", "wait 3.5", "show");
                Assert.Equal(1, Count(notMaster, "[药圣] 你不是房主"));
                Assert.DoesNotContain("[药圣] tick", notMaster);
                Assert.Equal(3, Count(notMaster, ": no statuses"));
            }));
        }

        [Fact]
        public void AutoTriggerScreamsWhenTickedGainsReachTheThreshold()
        {
            With(Plugin.AutoTriggerEnabled, true, () =>
            {
                // Gains are scaled by 100: the 0.1 poison shows 10.0 of 15, and adding 0.06 makes
                // 16, which reaches the threshold and screams once.
                var output = _host.Run("status Player Poison 0.1", "status Player Poison 0.06", "wait 3.2");
                Assert.Contains("[状态触发] 累计: 10.0 / 15", output);
                Assert.Contains("[状态触发] 触发自动尖叫！", output);
                Assert.Equal(1, Count(output, Triggered));
            });
        }

        [Fact]
        public void AutoTriggerKeepsToItsWindowTickedStatusesLocalCharacterAndCooldown()
        {
            With(Plugin.AutoTriggerEnabled, true, () =>
            {
                // The 2.5 s gap is longer than the 2 s window, so the second gain restarts the sum
                // at 10.0.
                var window = _host.Run("status Player Poison 0.1", "wait 2.5", "status Player Poison 0.1");
                Assert.Equal(2, Count(window, "[状态触发] 累计: 10.0 / 15"));

                // Hunger is not ticked by default and Friend is not the local character, so
                // neither adds to the sum.
                var unticked = _host.Run("status Player Hunger 0.5", "status Friend Poison 0.5");
                Assert.DoesNotContain("[状态触发]", unticked);

                // After 3 s the first 20 screams alone; 3.2 s later the second 20 still exceeds 15
                // but falls in the 5 s cooldown, so only one scream.
                var cooldown = _host.Run("wait 3", "status Player Poison 0.2", "wait 3.2", "status Player Poison 0.2");
                Assert.Equal(1, Count(cooldown, Triggered));
                Assert.Contains("[状态触发] 累计: 20.0 / 15", cooldown);
            });
        }

        [Fact]
        public void ImmunityDropsDrowsinessWhileTheMandrakeScreams()
        {
            // Drowsiness is dropped only while the mandrake is screaming.
            var output = _host.Run("mandrake on", "status Player Drowsy 0.2", "show", "mandrake off", "status Player Drowsy 0.2", "show");
            Assert.Contains("--- Player: no statuses", output);
            Assert.Contains("--- Player: Drowsy 0.2", output);
        }

        [Fact]
        public void ImmunityCoversOurOwnScreamOnlyForThePlayerAndOnlyWhenOn()
        {
            // During our own scream only the player's drowsiness is dropped; the 3.2 s wait ends
            // the scream.
            var own = _host.Run("key H", "status Player Drowsy 0.2", "status Friend Drowsy 0.2", "show", "wait 3.2");
            Assert.Contains("--- Player: no statuses", own);
            Assert.Contains("--- Friend: Drowsy 0.2", own);

            With(Plugin.ImmunityEnabled, false, () =>
                Assert.Contains("--- Player: Drowsy 0.2", _host.Run("mandrake on", "status Player Drowsy 0.2", "show", "mandrake off")));
        }

        [Fact]
        public void ClipNamePicksTheLoadedClipOfThatNameElseTheMandrakeClip()
        {
            // A loaded clip named "Wind" is played; an unknown name falls back to Mandrake_Scream.
            // The trailing space makes the name match whole.
            With(Plugin.MandrakeAudioClipName, "Wind", () =>
                Assert.Contains("[Audio] play Wind ", _host.Run("key H", "wait 3.2")));
            With(Plugin.MandrakeAudioClipName, "Nothing", () =>
                Assert.Contains("[Audio] play Mandrake_Scream ", _host.Run("key H", "wait 3.2")));
        }
    }
}
