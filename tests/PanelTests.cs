/*
 * Drives the settings panel through the shared host with typed key, click, mouse and wait
 * commands, then checks the printed panel text and the trimmed lines of the saved config file.
 * Each test begins with Reset and ends with Dispose, which leaves the panel closed and in Chinese,
 * the state the first test asserts. The host is loaded once, so a test that rebinds a key or
 * changes a setting writes the Plugin entry back before it ends.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MandrakeKing.Tests
{
    /// <summary>
    /// Sharing the "host" collection gives one fixture for all these classes, and xUnit runs tests
    /// of one collection one after another, so commands never interleave.
    /// </summary>
    [Collection("host")]
    public sealed class PanelTests : IDisposable
    {
        private readonly HostFixture _host;

        public PanelTests(HostFixture host)
        {
            _host = host;
            // Clears screams, cooldowns and statuses from earlier tests before any command runs.
            _host.Reset();
        }

        /// <summary>Opens the panel in English on the Scream tab; Dispose closes it in Chinese.</summary>
        private string OpenInEnglish() => _host.Run(L.English ? new[] { "key F12", "click Scream" } : new[] { "key F12", "click EN", "click Scream" });

        /// <summary>
        /// Switching language needs a visible panel: reopen it if the test closed it with ×, switch
        /// to Chinese, then close it with F12.
        /// </summary>
        public void Dispose()
        {
            if (!PanelHost.Instance.Panel.Visible) _host.Run("key F12");
            if (L.English) _host.Run("click 中文");
            _host.Run("key F12");
        }

        /// <summary>
        /// Compares whole trimmed lines, so "Panel Scale = 1" does not match a saved "Panel Scale =
        /// 1.5".
        /// </summary>
        private bool Saved(string line) => _host.Config.Split('\n').Select(l => l.Trim()).Contains(line);

        [Fact]
        public void PanelOpensSwitchesLanguageAndWritesEachControlToTheConfig()
        {
            // Holds only because every other test's Dispose switches back to Chinese and the
            // config saved at load says English = false.
            Assert.False(L.English);
            var opened = _host.Run("key F12", "show");
            Assert.Contains("window 73110 at (28, 28) size 720×580", opened);
            Assert.Contains("  房主 是  模式 仅音效  免疫 开", opened);
            Assert.Contains("  叫声按键  [H]  [清除]", opened);
            Assert.Contains("--- cursor visible: True", opened);
            // An equal Texture2D count after invalidating the theme and letting 0.05 s pass shows
            // that rebuilding it leaves no extra textures behind.
            int textures = Resources.FindObjectsOfTypeAll(typeof(Texture2D)).Length;
            PanelTheme.Invalidate();
            _host.Run("wait 0.05");
            Assert.Equal(textures, Resources.FindObjectsOfTypeAll(typeof(Texture2D)).Length);

            // Clicking the key button starts capture, which prints the "Press any key..." prompt
            // and the Esc hint.
            var english = _host.Run("click EN", "set Duration (s) = 5", "click H", "show");
            Assert.Contains("  Scream key  [Press any key...]  [Clear]", english);
            Assert.Contains("Press Esc to cancel.", english);
            Assert.True(Saved("English = true") && Saved("Scream Duration Seconds = 5"));

            // J pressed during capture binds the key without screaming; afterwards J screams and H
            // does not. The wait of 5.2 s outlasts the 5 s duration set above.
            var bound = _host.Run("key J", "show");
            Assert.Contains("Set to J", bound);
            Assert.DoesNotContain("[尖叫] 触发", bound);
            Assert.True(Saved("Sound Key = J"));
            Assert.Contains("[尖叫] 触发", _host.Run("key J", "wait 5.2"));
            Assert.DoesNotContain("[尖叫] 触发", _host.Run("key H"));

            var closed = _host.Run("click ×", "show");
            Assert.Contains("(closed)", closed);
            Assert.Contains("--- cursor visible: False", closed);

            // Puts back the load-time values (H, 3 s), since the shared statics outlive this test.
            Plugin.SoundKey.Value = KeyCode.H;
            Plugin.ScreamDuration.Value = 3f;
        }

        [Fact]
        public void KeyCaptureCancelsOnEscapeAndClearUnbinds()
        {
            OpenInEnglish();
            // Escape ends capture without a change, so H stays bound and saved.
            var cancelled = _host.Run("click H", "key Escape", "show");
            Assert.Contains("Key binding cancelled.", cancelled);
            Assert.Contains("  Scream key  [H]  [Clear]", cancelled);
            Assert.True(Saved("Sound Key = H"));

            // Clear saves None, and H then starts no scream.
            _host.Run("click Clear");
            Assert.True(Saved("Sound Key = None"));
            Assert.DoesNotContain("[尖叫] 触发", _host.Run("key H"));
            Plugin.SoundKey.Value = KeyCode.H;
        }

        [Fact]
        public void StatusDefaultsTurnOnOnlyInjuryPoisonAndSpores()
        {
            OpenInEnglish();
            // After Auto and None, the poison and injury triggers are saved off.
            _host.Run("click Auto", "click None");
            Assert.True(Saved("Trigger On Poison = false") && Saved("Trigger On Injury = false"));

            // Defaults undoes the Poison and Hunger clicks and turns on only Injury, Poison and
            // Spores across the three-column grid.
            var defaults = _host.Run("click Poison", "click Hunger", "click Defaults", "show");
            Assert.Contains("  [x] Injury  [ ] Hunger  [ ] Cold", defaults);
            Assert.Contains("  [x] Poison  [ ] Curse  [ ] Drowsy", defaults);
            Assert.Contains("  [ ] Hot  [ ] Thorns  [x] Spores", defaults);
            Assert.True(Saved("Trigger On Spores = true") && Saved("Trigger On Hunger = false"));
        }

        [Fact]
        public void ZoomStaysWithinItsBoundsAndResizeStopsAtTheMinimum()
        {
            OpenInEnglish();
            // Six clicks down stop at 0.6 and twenty clicks up stop at 2.5, so the scale is
            // clamped to those bounds; Reset saves 1.
            Assert.Contains("[－]  0.6x  [＋]", _host.Run(Enumerable.Repeat("click －", 6).Append("show").ToArray()));
            Assert.True(Saved("Panel Scale = 0.6"));
            Assert.Contains("[－]  2.5x  [＋]", _host.Run(Enumerable.Repeat("click ＋", 20).Append("show").ToArray()));
            _host.Run("click Reset");
            Assert.True(Saved("Panel Scale = 1"));

            // Dragging the corner toward (600, 400) shrinks the window; the second drag toward
            // (10, 10) stops at 560×320, the minimum.
            Assert.Contains("window 73110 at (28, 28) size 608×408", _host.Run("mouse down 710 570", "mouse drag 600 400", "mouse up 600 400", "show"));
            Assert.Contains("window 73110 at (28, 28) size 560×320", _host.Run("mouse down 600 400", "mouse drag 10 10", "mouse up 10 10", "show"));
            // Drags the corner back out, because window size is shared state and the first test
            // expects 720×580 when the panel opens.
            _host.Run("mouse down 550 310", "mouse drag 712 572", "mouse up 712 572");
        }
    }
}
