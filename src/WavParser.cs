using System;

namespace MandrakeKing
{
    /// <summary>WAV（RIFF/WAVE）解析：读取 fmt / data 块，把 PCM 转成 -1~1 的 float（交错布局）</summary>
    internal static class WavParser
    {
        internal sealed class WavInfo
        {
            public int FormatTag;       // 1 = PCM 整数，3 = IEEE float
            public int Channels;
            public int SampleRate;
            public int BitsPerSample;
            public int DataOffset;      // data 块内容在文件中的起点
            public int TotalSamples;    // data 块里的交错采样数（整帧）
        }

        /// <summary>
        /// 解析 WAV 头。不是 RIFF/WAVE、缺少可读的 fmt 块或 data 块时返回 null。
        /// 支持 8 位（无符号）、16/24/32 位整数 PCM 与 32 位 float。
        /// </summary>
        internal static WavInfo ParseWavHeader(byte[] data)
        {
            if (data == null || data.Length < 12 || Id(data, 0) != "RIFF" || Id(data, 8) != "WAVE")
                return null;

            WavInfo info = null;
            long dataOffset = -1, dataLength = 0;
            // Chunks may come in any order; a chunk of odd size is followed by one pad byte.
            for (long pos = 12; pos + 8 <= data.Length;)
            {
                string id = Id(data, (int)pos);
                long size = (uint)I32(data, (int)pos + 4);
                long body = pos + 8;
                if (id == "fmt " && size >= 16 && body + 16 <= data.Length)
                {
                    int b = (int)body;
                    info = new WavInfo
                    {
                        FormatTag = U16(data, b),
                        Channels = U16(data, b + 2),
                        SampleRate = I32(data, b + 4),
                        BitsPerSample = U16(data, b + 14),
                    };
                }
                else if (id == "data")
                {
                    dataOffset = body;
                    // A data chunk cut short by the end of the file keeps the bytes it has.
                    dataLength = Math.Min(size, data.Length - body);
                }
                pos = body + size + (size & 1);
            }

            if (info == null || dataOffset < 0 || info.Channels <= 0 || info.SampleRate <= 0)
                return null;
            bool pcm = info.FormatTag == 1 && (info.BitsPerSample == 8 || info.BitsPerSample == 16 || info.BitsPerSample == 24 || info.BitsPerSample == 32);
            bool ieee = info.FormatTag == 3 && info.BitsPerSample == 32;
            if (!pcm && !ieee)
                return null;

            int frameBytes = info.BitsPerSample / 8 * info.Channels;
            info.DataOffset = (int)dataOffset;
            info.TotalSamples = (int)(dataLength / frameBytes) * info.Channels;
            return info;
        }

        /// <summary>按 ParseWavHeader 的结果读出全部交错采样，范围 -1~1。</summary>
        internal static float[] ExtractPcmToFloat(byte[] data, WavInfo info)
        {
            if (data == null || info == null)
                return null;

            int bytes = info.BitsPerSample / 8;
            var samples = new float[info.TotalSamples];
            for (int i = 0, p = info.DataOffset; i < samples.Length; i++, p += bytes)
            {
                switch (bytes)
                {
                    case 1: samples[i] = (data[p] - 128) / 128f; break;
                    case 2: samples[i] = (short)U16(data, p) / 32768f; break;
                    // The three bytes go to the top of an int, and the arithmetic shift brings the sign down.
                    case 3: samples[i] = ((data[p] << 8 | data[p + 1] << 16 | data[p + 2] << 24) >> 8) / 8388608f; break;
                    default:
                        samples[i] = info.FormatTag == 3
                            ? Math.Max(-1f, Math.Min(1f, BitConverter.Int32BitsToSingle(I32(data, p))))
                            : I32(data, p) / 2147483648f;
                        break;
                }
            }
            return samples;
        }

        private static string Id(byte[] d, int p) => new string(new[] { (char)d[p], (char)d[p + 1], (char)d[p + 2], (char)d[p + 3] });
        private static int U16(byte[] d, int p) => d[p] | d[p + 1] << 8;
        private static int I32(byte[] d, int p) => d[p] | d[p + 1] << 8 | d[p + 2] << 16 | d[p + 3] << 24;
    }
}
