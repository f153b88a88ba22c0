/*
 * Checks what loading the plugin leaves behind (the load log, the config written at load, the host
 * object and its panel, and Harmony prefixes), then feeds WavParser WAV bytes built in memory. Wav
 * assembles a RIFF file from fmt, data and an optional filler chunk, so each case varies one part
 * of the header. No Reset is needed: these tests read load-time state or call the parser directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Xunit;

namespace MandrakeKing.Tests
{
    [Collection("host")]
    public sealed class StartTests
    {
        private readonly HostFixture _host;
        public StartTests(HostFixture host) { _host = host; }

        [Fact]
        public void LoadBindsEverySettingPatchesTheGameAndCreatesTheHostObject()
        {
            Assert.Contains("[曼德拉草之王] v2.0.1 已加载：H 发出叫声，F12 打开面板", _host.LoadLog);

            // Captured right after load and before any test changes a setting, so it holds the
            // defaults plus the saved radius.
            var lines = _host.ConfigAtLoad.Split('\n').Select(l => l.Trim()).ToArray();
            var expected = new[]
            {
                "Sound Key = H", "Prank Mode = 1", "Scream Duration Seconds = 3", "Enabled = false",
                "Status Threshold = 15", "Time Window Seconds = 2", "Cooldown Seconds = 5",
                "Trigger On Injury = true", "Trigger On Poison = true", "Trigger On Spores = true", "Trigger On Hunger = false",
                "Trigger On Venus = false", "Mandrake Drowsy Immunity = true", HostFixture.SavedRadius,
                "Sleep Rate Per Second = 5", "Sleep Tick Interval Seconds = 0.25", "Mandrake Audio Clip Name =",
                "Gain For Others = 1.5", "Local Monitor Enabled = true", "Local Monitor Gain = 0.4",
                "Menu Key = F12", "English = false", "Panel Scale = 1",
            };
            Assert.All(expected, e => Assert.Contains(e, lines));
            // Counts every non-comment setting line; 31 in total, so adding or dropping an entry
            // changes the count.
            Assert.Equal(13 + 18, lines.Count(l => !l.StartsWith("#") && l.Contains(" =")));
            // Binding kept the 20 already in the file instead of writing its own default.
            Assert.Equal(20f, Plugin.SleepRadiusMeters.Value);

            Assert.Equal("MandrakeKing_Host", Plugin.Core.gameObject.name);
            Assert.Same(Plugin.Core.gameObject, PanelHost.Instance.gameObject);
            Assert.IsType<MandrakeKingMenu>(PanelHost.Instance.Panel);

            var patched = new[]
            {
                AccessTools.Method(typeof(CharacterAfflictions), "AddStatus"),
                AccessTools.PropertySetter(typeof(Mandrake), "screaming"),
                AccessTools.Method(typeof(CharacterVoiceHandler), "Update"),
                AccessTools.Method(typeof(CharacterVoiceHandler), "PushToTalk"),
            };
            // Each patched method must carry a prefix owned by Plugin.Id.
            Assert.All(patched, m => Assert.Contains(Harmony.GetPatchInfo(m).Prefixes, p => p.owner == Plugin.Id));
        }

        /// <summary>
        /// The fmt chunk is 16 bytes at 8000 Hz, with byte rate 8000 × channels × bits / 8 and
        /// block align channels × bits / 8 (mono 16-bit gives 16000 and 2). A LIST chunk declared
        /// as oddChunk bytes is followed by oddChunk + 1 bytes, the pad byte RIFF puts after an odd
        /// size. The RIFF size is the chunks plus 4 for "WAVE".
        /// </summary>
        private static byte[] Wav(int format, int channels, int bits, byte[] samples, bool dataFirst = false, int oddChunk = 0)
        {
            var fmt = new MemoryStream();
            var w = new BinaryWriter(fmt);
            w.Write(Encoding.ASCII.GetBytes("fmt "));
            w.Write(16); w.Write((short)format); w.Write((short)channels); w.Write(8000);
            w.Write(8000 * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
            var data = Encoding.ASCII.GetBytes("data").Concat(BitConverter.GetBytes(samples.Length)).Concat(samples).ToArray();
            var extra = oddChunk > 0
                ? Encoding.ASCII.GetBytes("LIST").Concat(BitConverter.GetBytes(oddChunk)).Concat(new byte[oddChunk + 1]).ToArray()
                : new byte[0];
            // The filler chunk comes first, so the parser must skip an unknown chunk; dataFirst
            // puts data before fmt.
            var chunks = extra.Concat(dataFirst ? data.Concat(fmt.ToArray()) : fmt.ToArray().Concat(data)).ToArray();
            return Encoding.ASCII.GetBytes("RIFF").Concat(BitConverter.GetBytes(chunks.Length + 4))
                .Concat(Encoding.ASCII.GetBytes("WAVE")).Concat(chunks).ToArray();
        }

        /// <summary>
        /// Integers scale by their full range: 8-bit 255 gives 127/128 = 0.9921875, 16-bit 0x7FFF
        /// gives 32767/32768, and 24-bit 0xC00000 gives −0.5. For float format 3, bytes 0xC0000000
        /// encode −2.0 and come out as −1, so float samples are clamped.
        /// </summary>
        [Theory]
        [InlineData(1, 8, new byte[] { 0, 128, 255 }, new[] { -1f, 0f, 0.9921875f })]
        [InlineData(1, 16, new byte[] { 0x00, 0x80, 0xFF, 0x7F, 0x00, 0x40 }, new[] { -1f, 0.9999695f, 0.5f })]
        [InlineData(1, 24, new byte[] { 0x00, 0x00, 0x80, 0x00, 0x00, 0xC0 }, new[] { -1f, -0.5f })]
        [InlineData(1, 32, new byte[] { 0, 0, 0, 0x80, 0, 0, 0, 0x40 }, new[] { -1f, 0.5f })]
        [InlineData(3, 32, new byte[] { 0, 0, 0, 0x3F, 0, 0, 0, 0xC0 }, new[] { 0.5f, -1f })]
        public void WavReaderReadsEachSampleFormat(int format, int bits, byte[] samples, float[] expected)
        {
            var wav = Wav(format, 1, bits, samples);
            var info = WavParser.ParseWavHeader(wav);
            // For mono, TotalSamples equals the number of decoded values.
            Assert.Equal((1, 8000, expected.Length), (info.Channels, info.SampleRate, info.TotalSamples));
            Assert.Equal(expected, WavParser.ExtractPcmToFloat(wav, info), (a, b) => Math.Abs(a - b) < 1e-6f);
        }

        [Fact]
        public void WavReaderFindsChunksInAnyOrderPastPadBytesAndCountsWholeFrames()
        {
            // Stereo 16-bit frames are 4 bytes, so the 6 data bytes hold one whole frame (2
            // samples), and the trailing 0x2000 is dropped.
            var samples = new byte[] { 0x00, 0x40, 0x00, 0xC0, 0x00, 0x20 };
            var wav = Wav(1, 2, 16, samples, dataFirst: true, oddChunk: 3);
            var info = WavParser.ParseWavHeader(wav);
            Assert.Equal((2, 2), (info.Channels, info.TotalSamples));
            Assert.Equal(new[] { 0.5f, -0.5f }, WavParser.ExtractPcmToFloat(wav, info));
        }

        [Fact]
        public void WavReaderRejectsBadHeaders()
        {
            // 48 bytes: 12 RIFF header, 24 fmt chunk, 8 data header and 4 sample bytes.
            var good = Wav(1, 1, 16, new byte[4]);
            Assert.NotNull(WavParser.ParseWavHeader(good));
            var notRiff = (byte[])good.Clone();
            notRiff[0] = (byte)'X';
            // Dropping the last 12 bytes removes the data chunk; skipping bytes 12 to 35 removes
            // the fmt chunk.
            var noData = good.Take(good.Length - 12).ToArray();
            var noFmt = good.Take(12).Concat(good.Skip(36)).ToArray();
            // Also rejected: null, 8 bytes, format tag 2 (neither 1 nor 3), 12-bit samples and
            // zero channels.
            Assert.All(new[] { null, new byte[8], notRiff, noData, noFmt, Wav(2, 1, 16, new byte[4]), Wav(1, 1, 12, new byte[4]), Wav(1, 0, 16, new byte[4]) },
                bad => Assert.Null(WavParser.ParseWavHeader(bad)));
        }
    }
}
