/*
 * Plays a scream sound locally, streams it to other players through a voice injector, and can also
 * run a timed aura that raises drowsiness and lowers other statuses on nearby characters. Awake
 * first resolves AudioClip and AudioSource members by reflection and then builds a persistent
 * playback source. Every later clip creation or playback depends on those cached members and only
 * logs, without playing, when they are missing. Update polls a hotkey, clears an expired damage
 * window and ends the scream once its end time passes, while OnDamageTaken adds up incoming
 * amounts and fires the same trigger at a threshold. Clips are cached together with the gain, name
 * or sample rate they were built for, and are rebuilt when any of those change.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MandrakeKing
{
    /// <summary>核心组件 - 处理尖叫触发、音效播放、药圣光环</summary>
    internal sealed class MandrakeKingCore : MonoBehaviour
    {
        /// <summary> SFX_Instance 的 clips 字段（用于反推 AudioClip 类型并读取场景中的 clip）</summary>
        private static readonly FieldInfo _sfxClipsField = typeof(SFX_Instance).GetField("clips", BindingFlags.Public | BindingFlags.Instance);

        // ========== 持久播放 AudioSource ==========
        // 在 Awake 时创建一个持久 AudioSource，通过它播放音效。
        private object _playbackSource;
        /// <summary>
        /// These property handles are looked up once in InitializePlaybackSource, and any of them
        /// can stay null; PlayViaPersistentSource skips a null handle instead of failing.
        /// </summary>
        private PropertyInfo _sourceClipProp;
        private PropertyInfo _sourceVolumeProp;
        private PropertyInfo _sourceSpatialBlendProp;
        /// <summary>
        /// Position belongs to the Transform, so this handle is resolved on the type of the
        /// transform property and applied at play time to the object that property returns.
        /// </summary>
        private PropertyInfo _sourcePositionProp;
        private MethodInfo _sourcePlayMethod;
        /// <summary>
        /// Set only after the whole setup block has run without throwing; PlayViaPersistentSource
        /// refuses to play while it is false.
        /// </summary>
        private bool _playbackInitialized;

        /// <summary>
        /// Needs the AudioSource type found by CacheReflection, which is why Awake calls it second;
        /// without that type the source stays uninitialized and playback through it is disabled.
        /// </summary>
        private void InitializePlaybackSource()
        {
            if (_audioSourceType == null) return;

            try
            {
                // A dedicated scene object carries the source, so its position can be moved for
                // each playback without touching any character.
                var go = new GameObject("MandrakeKing_PlaybackSource");

                // AddComponent(Type) is used because the AudioSource type is only known at run
                // time here.
                _playbackSource = go.AddComponent(_audioSourceType);
                _sourceClipProp = _audioSourceType.GetProperty("clip");
                _sourceVolumeProp = _audioSourceType.GetProperty("volume");
                _sourceSpatialBlendProp = _audioSourceType.GetProperty("spatialBlend");

                var transformProp = _audioSourceType.GetProperty("transform");
                if (transformProp != null)
                {
                    var transformType = transformProp.PropertyType;
                    _sourcePositionProp = transformType.GetProperty("position");
                }

                // Requests the parameterless Play overload explicitly; a lookup by name alone
                // throws AmbiguousMatchException when several overloads exist.
                _sourcePlayMethod = _audioSourceType.GetMethod("Play", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);

                _playbackInitialized = true;
                Plugin.Log.LogInfo("[尖叫] 持久 AudioSource 初始化成功");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[尖叫] 持久 AudioSource 初始化失败：{ex.Message}");
            }
        }

        // ========== 反射缓存 ==========
        // 所有对 Unity AudioClip/AudioSource 的访问都走反射，
        // 这样不依赖 UnityEngine.AudioModule.dll 的编译引用。
        private static Type _audioClipType;
        private static MethodInfo _audioClipCreate;       // AudioClip.Create(string, int, int, int, bool)
        private static MethodInfo _audioClipSetData;      // AudioClip.SetData(float[], int)
        private static MethodInfo _audioClipLoadAudioData;// AudioClip.LoadAudioData()（可选）
        /// <summary>
        /// Read only by DescribeClip to build log text; a null handle simply prints a placeholder
        /// or an empty value.
        /// </summary>
        private static PropertyInfo _audioClipNameProp;
        private static PropertyInfo _audioClipSamplesProp;
        private static PropertyInfo _audioClipChannelsProp;
        private static PropertyInfo _audioClipFrequencyProp;
        private static Type _audioSourceType;             // UnityEngine.AudioSource
        private static MethodInfo _audioSourcePlayAtPoint;// AudioSource.PlayClipAtPoint(AudioClip, Vector3, float)

        // 尖叫状态
        private bool _isScreaming;
        /// <summary>
        /// Time.time at which MonitorScreamEnd clears _isScreaming and stops the voice injection.
        /// </summary>
        private float _screamEndTime;
        /// <summary>
        /// Sum of the amounts OnDamageTaken received in the current window; it is reset when the
        /// window expires or a scream fires.
        /// </summary>
        private float _damageAccumulator;
        private float _damageWindowStart;
        private bool _damageWindowActive;
        /// <summary>
        /// Starts at 0, so the first auto trigger passes the cooldown check once Time.time exceeds
        /// the configured cooldown.
        /// </summary>
        private float _lastAutoTriggerTime;

        // 药圣协程引用
        private Coroutine _medicineCoroutine;
        /// <summary>
        /// Static, so every instance of this component shares it; ApplyMedicineSaintOverTime sets
        /// it while its loop runs and clears it in a finally block.
        /// </summary>
        private static bool _medicineRunning; // 防止多次启动

        /// <summary>状态条显示满值（内部状态 0~1 对应显示 0~100）</summary>
        private const float StatusDisplayMax = 100f;

        // ========== 音频加载与缓存 ==========
        private object _mandrakeClip;           // 通用 AudioClip（场景 SFX 或内嵌 WAV 烧入 gain）
        private string _clipSource;             // 调试用：当前 clip 是怎么来的
        private float _clipGainFingerprint;     // 当前 clip 已烧入的 gain（gain 变化时判断是否需要重建）
        private string _clipNameFingerprint;    // 当前 clip 对应的配置资源名（改名后下次尖叫重新查找）
        /// <summary>
        /// Cached apart from _mandrakeClip so the local clip keeps its own rate while this clip
        /// matches the encoder rate.
        /// </summary>
        private object _broadcastClip;          // 广播专用：按语音编码采样率重采样并烧入 gain 的 AudioClip
        private float _broadcastGainFingerprint;// 广播 clip 已应用的 gain
        private int _broadcastSampleRate;       // 广播 clip 的目标采样率

        /// <summary>
        /// Each early return leaves every later cache entry null, and every method that uses these
        /// entries checks for null before use.
        /// </summary>
        private void CacheReflection()
        {
            // SFX_Instance.clips 的字段类型是 AudioClip[]，元素类型即 AudioClip
            if (_sfxClipsField == null)
            {
                Plugin.Log.LogWarning("[尖叫] 反射未找到 SFX_Instance.clips 字段");
                return;
            }
            // GetElementType returns null when the field is not an array, and that ends setup
            // here.
            _audioClipType = _sfxClipsField.FieldType.GetElementType();
            if (_audioClipType == null)
            {
                Plugin.Log.LogWarning("[尖叫] 无法从 SFX_Instance.clips 反推 AudioClip 类型");
                return;
            }

            _audioClipNameProp = _audioClipType.GetProperty("name", BindingFlags.Public | BindingFlags.Instance);
            _audioClipSamplesProp = _audioClipType.GetProperty("samples", BindingFlags.Public | BindingFlags.Instance);
            _audioClipChannelsProp = _audioClipType.GetProperty("channels", BindingFlags.Public | BindingFlags.Instance);
            _audioClipFrequencyProp = _audioClipType.GetProperty("frequency", BindingFlags.Public | BindingFlags.Instance);
            _audioClipSetData = _audioClipType.GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(float[]), typeof(int) }, null);
            _audioClipLoadAudioData = _audioClipType.GetMethod("LoadAudioData", BindingFlags.Public | BindingFlags.Instance);

            // 遍历所有 Create 静态方法，挑签名匹配的
            foreach (var m in _audioClipType.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "Create") continue;
                var ps = m.GetParameters();
                // Matching on parameter types keeps only the five-argument overload (name, length,
                // channels, frequency, stream); every other Create overload is skipped.
                if (ps.Length == 5
                    && ps[0].ParameterType == typeof(string)
                    && ps[1].ParameterType == typeof(int)
                    && ps[2].ParameterType == typeof(int)
                    && ps[3].ParameterType == typeof(int)
                    && ps[4].ParameterType == typeof(bool))
                {
                    _audioClipCreate = m;
                    break;
                }
            }
            if (_audioClipCreate == null)
            {
                Plugin.Log.LogWarning("[尖叫] 反射未找到 AudioClip.Create(string,int,int,int,bool)");
                return;
            }

            // UnityEngine.AudioSource 和 AudioSource.PlayClipAtPoint
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                _audioSourceType = asm.GetType("UnityEngine.AudioSource");
                if (_audioSourceType != null) break;
            }
            if (_audioSourceType == null)
            {
                Plugin.Log.LogWarning("[尖叫] 反射未找到 UnityEngine.AudioSource 类型");
                return;
            }
            foreach (var m in _audioSourceType.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "PlayClipAtPoint") continue;
                var ps = m.GetParameters();
                // Only the (clip, position, volume) overload is kept, and its first parameter must
                // be exactly the derived clip type.
                if (ps.Length == 3 && ps[0].ParameterType == _audioClipType && ps[1].ParameterType == typeof(Vector3) && ps[2].ParameterType == typeof(float))
                {
                    _audioSourcePlayAtPoint = m;
                    break;
                }
            }
            // A missing PlayClipAtPoint is only logged, because clip creation still works and the
            // persistent source path stays usable.
            if (_audioSourcePlayAtPoint == null)
            {
                Plugin.Log.LogWarning("[尖叫] 反射未找到 AudioSource.PlayClipAtPoint(AudioClip, Vector3, float)");
            }

            Plugin.Log.LogInfo($"[尖叫] 反射缓存完成：AudioClip={_audioClipType?.Name}, Create={_audioClipCreate != null}, SetData={_audioClipSetData != null}, PlayAtPoint={_audioSourcePlayAtPoint != null}");
        }

        /// <summary>
        /// 获取或加载 Mandrake 叫声 AudioClip。按当前 gain 缓存，gain 变化时重新烧入。
        /// gain <= 1：优先复用场景里已有的 Mandrake 声源的 clip（原版音色）；
        ///   未找到任何场景 Mandrake clip 时自动退化到内嵌 WAV。
        /// gain > 1：统一走 WAV 烧入路径。
        /// 配置了叫声资源名时（gain <= 1），优先使用同名的已加载 AudioClip。
        /// </summary>
        internal object GetOrLoadClip(float gain)
        {
            // The cache is keyed by exact float equality. Callers pass either the constant 1 or a
            // config value, so repeated calls hit the cache. A changed clip name also rebuilds it.
            string clipName = Plugin.MandrakeAudioClipName.Value;
            if (_mandrakeClip != null && _clipGainFingerprint == gain && _clipNameFingerprint == clipName)
                return _mandrakeClip;
            // Recorded before loading is attempted; if loading fails the clip is null, so the
            // cache check fails anyway and the next call tries again.
            _clipNameFingerprint = clipName;

            if (_mandrakeClip != null)
            {
                Plugin.Log.LogInfo($"[尖叫] 增益变化 ({_clipGainFingerprint:F2}→{gain:F2})，重建 AudioClip");
                _mandrakeClip = null;
            }

            // Named and scene clips are returned by reference with no gain applied, so only gains
            // up to 1 take this path; the clip plays at its own level and the gain is only stored
            // as the fingerprint.
            if (gain <= 1f)
            {
                // 优先配置名对应的 clip，其次场景 SFX（保持原版音色）
                _mandrakeClip = TryLoadByName(clipName) ?? TryLoadFromSceneSfx();
                if (_mandrakeClip != null)
                {
                    _clipSource = "SceneSFX";
                    _clipGainFingerprint = gain;
                    Plugin.Log.LogInfo($"[尖叫] 场景 SFX 加载成功 (gain={gain:F2})：{DescribeClip(_mandrakeClip)}");
                    return _mandrakeClip;
                }
            }

            // Reached when gain is above 1 or when neither a named nor a scene clip was found; for
            // example, gain 2 doubles each sample before ApplyGainToSamples clamps it.
            _mandrakeClip = TryLoadEmbeddedWav(gain);
            if (_mandrakeClip != null)
            {
                _clipSource = "EmbeddedWAV";
                _clipGainFingerprint = gain;
                Plugin.Log.LogInfo($"[尖叫] 内嵌 WAV 加载成功 (gain={gain:F2} 烧入 PCM)：{DescribeClip(_mandrakeClip)}");
                return _mandrakeClip;
            }

            Plugin.Log.LogWarning("[尖叫] 两条路径都失败，无法加载 AudioClip");
            return null;
        }

        /// <summary>在已加载的 AudioClip 中找名字完全相同的一个；名字为空或找不到时返回 null。</summary>
        private object TryLoadByName(string clipName)
        {
            if (string.IsNullOrEmpty(clipName) || _audioClipType == null) return null;
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only
            // active scene instances.
            foreach (var clip in Resources.FindObjectsOfTypeAll(_audioClipType))
            {
                // The comparison is exact and case-sensitive; when several clips share the name,
                // whichever is enumerated first is used.
                if (clip != null && clip.name == clipName) return clip;
            }
            Plugin.Log.LogWarning($"[尖叫] 未找到名为 {clipName} 的 AudioClip，沿用默认叫声");
            return null;
        }

        /// <summary>
        /// 在场景里扫描已加载的 SFX_Instance，
        /// 从它的 clips[0] 拿到 AudioClip，直接返回引用（无 PCM 拷贝）。
        /// 匹配优先级：name 包含 "Mandrake"（忽略大小写）> name 包含 "Scream"（忽略大小写）。
        /// 上述匹配都找不到时返回 null，由调用方走 EmbeddedWAV 兜底。
        /// </summary>
        private object TryLoadFromSceneSfx()
        {
            try
            {
                // Scans every loaded SFX_Instance, including inactive ones and assets, not only
                // instances in the scene.
                var allSfx = Resources.FindObjectsOfTypeAll(typeof(SFX_Instance));
                if (allSfx == null || allSfx.Length == 0) return null;

                object best = null;
                int bestScore = -1;
                foreach (var sfx in allSfx)
                {
                    if (sfx == null) continue;
                    // The clips field is read by reflection; a value that is not an array, or an
                    // empty one, skips the instance.
                    var clipsArr = _sfxClipsField?.GetValue(sfx) as Array;
                    if (clipsArr == null || clipsArr.Length == 0) continue;

                    // 检查 SFX 实例的名称
                    int nameScore = ScoreClipName(sfx.name ?? "");
                    // 取 clips[0]
                    var candidate = clipsArr.GetValue(0);
                    if (candidate == null) continue;
                    // The comparison is strictly greater, so among equal scores the first instance
                    // enumerated wins; a "Scream" instance (5) gives way to a later "Mandrake" one
                    // (10) but not to another "Scream".
                    if (nameScore > bestScore)
                    {
                        bestScore = nameScore;
                        best = candidate;
                    }
                }

                // bestScore starts at -1, so the first instance with clips becomes best even at
                // score 0; requiring a score above 0 rejects such unrelated sounds.
                if (best != null && bestScore > 0)
                    return best;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[尖叫] 场景 SFX 扫描失败：{ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// 给 AudioClip 名字打分：包含 "Mandrake" = 10，包含 "Scream" = 5，都没有 = 0。
        /// </summary>
        private static int ScoreClipName(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            // Mandrake is checked first, so a name that contains both words scores 10.
            if (name.IndexOf("Mandrake", StringComparison.OrdinalIgnoreCase) >= 0) return 10;
            if (name.IndexOf("Scream", StringComparison.OrdinalIgnoreCase) >= 0) return 5;
            return 0;
        }

        /// <summary>
        /// 从嵌入式 WAV 资源加载并烧入 gain，返回 AudioClip。失败返回 null。
        /// targetRate > 0 时会把 clip 重采样到该采样率。
        /// </summary>
        private object TryLoadEmbeddedWav(float gain, int targetRate = 0)
        {
            // Create and SetData are both required; LoadAudioData is optional and may be null.
            if (_audioClipType == null || _audioClipCreate == null || _audioClipSetData == null)
            {
                Plugin.Log.LogWarning("[尖叫] 反射未就绪，跳过加载");
                return null;
            }

            try
            {
                // The manifest name combines the root namespace, the folder and the file name, and
                // a null stream is returned when it does not match.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MandrakeKing.assets.Au_Mandrake_Scream.wav"))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning("[尖叫] 内嵌资源未找到：MandrakeKing.assets.Au_Mandrake_Scream.wav");
                        return null;
                    }

                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        var data = ms.ToArray();

                        // The checks reject zero or negative counts, so the frame division below
                        // never divides by zero channels.
                        var info = WavParser.ParseWavHeader(data);
                        if (info == null || info.TotalSamples <= 0 || info.Channels <= 0 || info.SampleRate <= 0)
                        {
                            Plugin.Log.LogWarning("[尖叫] WAV 头解析失败");
                            return null;
                        }

                        var samples = WavParser.ExtractPcmToFloat(data, info);
                        if (samples == null || samples.Length == 0)
                        {
                            Plugin.Log.LogWarning("[尖叫] PCM 提取失败");
                            return null;
                        }

                        // Gain is applied before resampling, so the clamp acts on source samples;
                        // linear interpolation between values in -1..1 stays inside that range.
                        ApplyGainToSamples(samples, gain);

                        // 按需把 clip 重采样到目标采样率；<= 0 或与原采样率相同时跳过
                        int createRate = info.SampleRate;
                        if (targetRate > 0 && targetRate != info.SampleRate)
                        {
                            // Resampling changes only the frame count. For example, 48000 mono
                            // frames at 48000 Hz resampled to 24000 Hz become 24000 frames.
                            samples = ResampleLinear(samples, info.Channels, info.SampleRate, targetRate);
                            createRate = targetRate;
                            Plugin.Log.LogInfo($"[尖叫] 叫声重采样 {info.SampleRate}Hz → {targetRate}Hz（{samples.Length} 采样）");
                        }

                        // Create takes the length in frames (samples per channel), not the interleaved count.
                        var createArgs = new object[] { "MandrakeScream", samples.Length / info.Channels, info.Channels, createRate, false };
                        // With the stream flag false, the clip stores its samples, and SetData
                        // then fills them from offset 0.
                        var clip = _audioClipCreate.Invoke(null, createArgs);
                        if (clip == null)
                        {
                            Plugin.Log.LogWarning("[尖叫] AudioClip.Create 返回 null");
                            return null;
                        }

                        var setArgs = new object[] { samples, 0 };
                        var ok = _audioClipSetData.Invoke(clip, setArgs);
                        // Only a boxed true passes; any other result, including null, abandons the
                        // clip.
                        bool okFlag = ok is bool b && b;
                        if (!okFlag)
                        {
                            Plugin.Log.LogWarning("[尖叫] AudioClip.SetData 返回 false");
                            return null;
                        }

                        // 同步调一次 LoadAudioData，让音频数据在创建时就加载好。
                        if (_audioClipLoadAudioData != null)
                        {
                            try
                            {
                                _audioClipLoadAudioData.Invoke(clip, null);
                            }
                            catch { /* 失败不影响已写入的数据，忽略 */ }
                        }

                        return clip;
                    }
                }
            }
            catch (TargetInvocationException tie)
            {
                // Reflection wraps exceptions thrown inside the invoked Unity calls in
                // TargetInvocationException, so the inner message is logged when there is one.
                Plugin.Log.LogWarning($"[尖叫] AudioClip 内部异常：{tie.InnerException?.Message ?? tie.Message}");
                return null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[尖叫] 内嵌 WAV 加载失败：{ex.Message}");
                return null;
            }
        }

        /// <summary>把 gain 应用到 PCM 数组（原地）。gain == 1 快速返回。</summary>
        private static void ApplyGainToSamples(float[] samples, float gain)
        {
            // The exact comparison with 1 skips the loop entirely for a gain of exactly 1.
            if (gain == 1f) return;
            for (int i = 0; i < samples.Length; i++)
            {
                float s = samples[i] * gain;
                // Clamps to -1..1 so amplified samples clip instead of leaving the float PCM
                // range; for example, 0.6 at gain 2 becomes 1.
                samples[i] = s > 1f ? 1f : (s < -1f ? -1f : s);
            }
        }

        /// <summary>
        /// 线性插值重采样（交错 PCM）。返回新的交错 PCM 数组。
        /// channels 交错布局；fromRate/toRate 为采样率；参数无效或采样率相同时原样返回。
        /// </summary>
        private static float[] ResampleLinear(float[] samples, int channels, int fromRate, int toRate)
        {
            if (channels <= 0 || fromRate <= 0 || toRate <= 0 || fromRate == toRate || samples.Length == 0)
                return samples;

            int srcFrames = samples.Length / channels;
            if (srcFrames <= 0) return samples;

            // The rounded frame count keeps the duration. For example, 1000 frames from 44100 Hz
            // to 48000 Hz gives round(1088.4) = 1088.
            int dstFrames = (int)Math.Round((double)srcFrames * toRate / fromRate);
            if (dstFrames <= 0) return samples;

            var dst = new float[dstFrames * channels];
            // ratio is the number of source frames advanced per output frame, and it is above 1
            // when downsampling.
            double ratio = (double)fromRate / toRate;
            for (int outIdx = 0; outIdx < dstFrames; outIdx++)
            {
                double srcPos = outIdx * ratio;
                int idx0 = (int)srcPos;
                // The last source frame has no successor to interpolate toward, so any position on
                // or past it copies that frame unchanged.
                if (idx0 >= srcFrames - 1)
                {
                    idx0 = srcFrames - 1;
                    // 末尾保留原样
                    for (int ch = 0; ch < channels; ch++)
                        dst[outIdx * channels + ch] = samples[idx0 * channels + ch];
                }
                else
                {
                    int idx1 = idx0 + 1;
                    // frac is the position between the two neighbouring frames; for example,
                    // srcPos 2.25 mixes 75% of frame 2 with 25% of frame 3.
                    float frac = (float)(srcPos - idx0);
                    for (int ch = 0; ch < channels; ch++)
                    {
                        float s0 = samples[idx0 * channels + ch];
                        float s1 = samples[idx1 * channels + ch];
                        dst[outIdx * channels + ch] = s0 + (s1 - s0) * frac;
                    }
                }
            }
            return dst;
        }

        /// <summary>
        /// 广播专用：加载按语音编码采样率重采样并烧入 gain 的 AudioClip（与通用 Clip 分开缓存）。
        /// 流程：读取嵌入式 WAV → 应用 gain 烧入 PCM → 线性重采样到编码采样率 → AudioClip.Create。
        /// 内嵌 WAV 加载失败时回退到通用 Clip。
        /// </summary>
        internal object GetOrLoadBroadcastClip(float gain)
        {
            // The encoder rate is part of the cache key, so a different rate reported by
            // VoiceInjector rebuilds the clip.
            int encRate = VoiceInjector.GetEncodedSampleRate();
            if (_broadcastClip != null && _broadcastGainFingerprint == gain && _broadcastSampleRate == encRate)
                return _broadcastClip;

            // Always rebuilt from the embedded WAV, never from a scene clip, so both the gain and
            // the resampling apply.
            _broadcastClip = TryLoadEmbeddedWav(gain, encRate);
            if (_broadcastClip == null)
            {
                Plugin.Log.LogWarning("[语音广播] 内嵌 WAV 加载失败，回退通用 Clip");
                // The fallback clip is cached under this gain and rate even though it was not
                // resampled, so later calls keep returning it until either value changes.
                _broadcastClip = GetOrLoadClip(gain);
                _broadcastGainFingerprint = gain;
                _broadcastSampleRate = encRate;
                return _broadcastClip;
            }

            _broadcastGainFingerprint = gain;
            _broadcastSampleRate = encRate;
            Plugin.Log.LogInfo($"[语音广播] 广播 Clip 就绪 (gain={gain:F2}, 目标采样率={encRate})：{DescribeClip(_broadcastClip)}");
            return _broadcastClip;
        }

        /// <summary>
        /// Builds log text from the cached property handles; if any reflection call fails, it falls
        /// back to the clip's runtime type name.
        /// </summary>
        private string DescribeClip(object clip)
        {
            if (clip == null) return "null";
            try
            {
                string name = _audioClipNameProp?.GetValue(clip) as string ?? "?";
                object samp = _audioClipSamplesProp?.GetValue(clip);
                object ch = _audioClipChannelsProp?.GetValue(clip);
                object freq = _audioClipFrequencyProp?.GetValue(clip);
                return $"name={name}, samples={samp}, ch={ch}, freq={freq}";
            }
            catch
            {
                return clip.GetType().Name;
            }
        }

        // ========== 播放 ==========

        /// <summary>
        /// 本地播放叫声：调用 AudioSource.PlayClipAtPoint（静态方法），
        /// 在指定位置以 LocalMonitorGain 音量播放。
        /// </summary>
        internal void PlayLocalScream(Vector3 position)
        {
            // When local monitoring is off, both clip loading and playback are skipped.
            if (!Plugin.LocalMonitorEnabled.Value) return;

            // gain 固定为 1f，音量由 PlayClipAtPoint 的 volume 参数控制
            var clip = GetOrLoadClip(1f);
            if (clip == null)
            {
                Plugin.Log.LogWarning("[尖叫] 无可用 AudioClip，跳过本地播放");
                return;
            }

            // 传 LocalMonitorGain 作为播放音量
            if (_audioSourcePlayAtPoint != null)
            {
                try
                {
                    // PlayClipAtPoint creates its own temporary source, so the persistent source
                    // is not involved on this path.
                    _audioSourcePlayAtPoint.Invoke(null, new object[] { clip, position, Plugin.LocalMonitorGain.Value });
                    Plugin.Log.LogInfo("[尖叫] 本地播放成功（PlayClipAtPoint）");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[尖叫] 本地播放异常：{ex.InnerException?.Message ?? ex.Message}");
                }
            }
            else
            {
                Plugin.Log.LogWarning("[尖叫] PlayClipAtPoint 反射不可用，跳过本地播放");
            }
        }

        /// <summary>
        /// 通过持久 AudioSource 播放（逐属性设置：clip + volume + spatialBlend + position + play）。
        /// </summary>
        internal void PlayViaPersistentSource(object clip, Vector3 position, float volume, string tag)
        {
            if (clip == null) { Plugin.Log.LogWarning($"[尖叫] {tag}：无可用 AudioClip"); return; }
            if (!_playbackInitialized || _playbackSource == null) { Plugin.Log.LogWarning($"[尖叫] {tag}：持久 AudioSource 未初始化"); return; }
            try
            {
                _sourceClipProp?.SetValue(_playbackSource, clip);
                _sourceVolumeProp?.SetValue(_playbackSource, volume);
                // A spatialBlend of 1 makes the sound fully 3D, so it attenuates with distance
                // from the position set below.
                _sourceSpatialBlendProp?.SetValue(_playbackSource, 1f);

                if (_sourcePositionProp != null)
                {
                    // The transform is fetched on each call; only the position property handle was
                    // cached.
                    var transform = _audioSourceType.GetProperty("transform")?.GetValue(_playbackSource);
                    if (transform != null)
                        _sourcePositionProp.SetValue(transform, position);
                }

                // Play restarts the single shared source, so a new call cuts off any sound still
                // playing from it.
                _sourcePlayMethod?.Invoke(_playbackSource, null);
                Plugin.Log.LogInfo($"[尖叫] {tag}播放成功 pos={position}, vol={volume:F2}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[尖叫] {tag}播放异常：{ex.InnerException?.Message ?? ex.Message}");
            }
        }

        // ========== 生命周期 ==========

        private void Awake()
        {
            // The order matters, because InitializePlaybackSource needs the _audioSourceType that
            // CacheReflection sets.
            CacheReflection();
            InitializePlaybackSource();
            Plugin.Log.LogInfo("[曼德拉草之王] 核心初始化完成");
        }

        // ========== 尖叫逻辑 ==========

        /// <summary>
        /// 触发尖叫（播放声音 + 语音广播 + 可能光环）
        /// </summary>
        internal void TriggerMandrakeScream(float duration)
        {
            // A running scream blocks new triggers until MonitorScreamEnd clears the flag.
            if (_isScreaming) return;

            var local = Character.localCharacter;
            if (local == null || local.data == null || !local.data.fullyConscious)
            {
                Plugin.Log.LogWarning("[尖叫] 本地角色不可用，跳过");
                return;
            }

            // The flag and end time are set before any playback, so even if every playback step
            // fails, the scream still lasts its full duration and blocks retriggers.
            _isScreaming = true;
            _screamEndTime = Time.time + duration;
            Plugin.Log.LogInfo($"[尖叫] 触发！模式={Plugin.PrankMode.Value}，持续={duration:F1}s");

            // The position is captured once at trigger time, and the local sound does not follow
            // the character afterwards.
            Vector3 pos = local.Center;

            // 先在本地播放
            PlayLocalScream(pos);

            // 通过语音通道广播
            BroadcastViaVoice(duration);

            // 模式 2: 药圣光环（按配置间隔 tick，每 tick 给附近队友施加昏睡）
            // 注意：光环由房主执行以确保状态修改能同步给所有队友；
            if (Plugin.PrankMode.Value == 2)
            {
                // Started only in mode 2; the coroutine itself handles the case where this client
                // is not the master client.
                _medicineCoroutine = StartCoroutine(ApplyMedicineSaintOverTime(duration));
            }
        }

        /// <summary>
        /// 通过语音注入通道广播叫声（挂载 VoiceInjector 并开始注入广播 Clip）。
        /// </summary>
        private void BroadcastViaVoice(float duration)
        {
            try
            {
                var local = Character.localCharacter;
                // A missing PhotonView aborts the broadcast before any injector is attached.
                if (local == null || local.refs == null || local.refs.view == null)
                {
                    Plugin.Log.LogWarning("[语音广播] 无可用 photonView，无法广播");
                    return;
                }

                EnsureVoiceInjector(local);

                // Uses the gain configured for other players, which is separate from the local
                // monitor volume.
                var sourceClip = GetOrLoadBroadcastClip(Plugin.MandrakeGainForOthers.Value);
                if (sourceClip == null)
                {
                    Plugin.Log.LogWarning("[语音广播] 无可用 AudioClip");
                    return;
                }
                // The injection runs until MonitorScreamEnd calls StopScream once the end time
                // passes.
                VoiceInjector.StartScream(sourceClip, duration);

                Plugin.Log.LogInfo($"[语音广播] 已通过语音通道广播叫声，持续 {duration:F1}s");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[语音广播] 广播失败：{ex.Message}");
            }
        }

        /// <summary>把 VoiceInjector 挂到本地 CharacterVoiceHandler 所在对象上</summary>
        internal static void EnsureVoiceInjector(Character local)
        {
            if (local == null) return;
            // Passing true also finds a voice handler on an inactive child; the first handler
            // found receives the injector.
            var voiceHandlers = local.transform.GetComponentsInChildren<CharacterVoiceHandler>(true);
            if (voiceHandlers == null || voiceHandlers.Length == 0) return;

            var go = voiceHandlers[0].gameObject;
            // This check keeps repeated calls from stacking several injectors on one object.
            if (go.GetComponent<VoiceInjector>() == null)
            {
                go.AddComponent<VoiceInjector>();
                Plugin.Log.LogInfo("[语音广播] 已附加 VoiceInjector 到 CharacterVoiceHandler");
            }
        }

        // ========== Update ==========

        private void Update()
        {
            // The manual trigger runs before end monitoring, so a scream that ends in this frame
            // can only be retriggered by a key press in the next frame.
            HandleManualScream();
            HandleAutoTrigger();
            MonitorScreamEnd();
        }

        /// <summary>热键触发（非尖叫中 + 游戏中 + 未捕获中 + 键合法）</summary>
        private void HandleManualScream()
        {
            if (_isScreaming) return;
            if (!IsInGame()) return;
            // Skipped while the panel waits for a key binding, so pressing the key being bound
            // does not fire a scream.
            if (PanelHost.CapturingKey) return;

            var key = Plugin.SoundKey.Value;
            if (key == KeyCode.None) return;
            if (Input.GetKeyDown(key))
            {
                TriggerMandrakeScream(Plugin.ScreamDuration.Value);
            }
        }

        /// <summary>自动触发 - 检查时间窗口是否过期</summary>
        private void HandleAutoTrigger()
        {
            // Expiry is also checked in OnDamageTaken, so this step only clears a stale total
            // between hits.
            if (_damageWindowActive && Time.time - _damageWindowStart > Plugin.AutoTriggerTimeWindowSeconds.Value)
            {
                _damageWindowActive = false;
                _damageAccumulator = 0f;
            }
        }

        /// <summary>监控尖叫结束</summary>
        private void MonitorScreamEnd()
        {
            if (_isScreaming && Time.time >= _screamEndTime)
            {
                _isScreaming = false;
                // Voice injection stops at the same moment the flag clears, while the aura
                // coroutine keeps its own timing.
                VoiceInjector.StopScream();
                Plugin.Log.LogInfo("[尖叫] 结束");
            }
        }

        // ========== Harmony 钩子调用 ==========

        internal void OnDamageTaken(float amount)
        {
            // Logged on every call, before the enabled and positive-amount checks.
            Plugin.Log.LogInfo($"[状态触发] 收到状态量: +{amount:F1} (累计={_damageAccumulator:F1}, 阈值={Plugin.AutoTriggerDamageThreshold.Value}, 启用={Plugin.AutoTriggerEnabled.Value})");

            // Zero or negative amounts and hits during a scream are ignored entirely, so they
            // neither start a window nor add to one.
            if (!Plugin.AutoTriggerEnabled.Value || amount <= 0f || _isScreaming) return;

            var window = Plugin.AutoTriggerTimeWindowSeconds.Value;
            // A new window starts on the first hit or once the previous window is older than its
            // length; for example, with a 5 s window and hits at 0 s and 6 s, only the second
            // amount counts.
            if (!_damageWindowActive || Time.time - _damageWindowStart > window)
            {
                _damageAccumulator = 0f;
                _damageWindowStart = Time.time;
                _damageWindowActive = true;
            }

            _damageAccumulator += amount;
            Plugin.Log.LogInfo($"[状态触发] 累计: {_damageAccumulator:F1} / {Plugin.AutoTriggerDamageThreshold.Value}");

            // Both the threshold and the cooldown must hold; reaching the threshold during the
            // cooldown lets the total keep growing until the window expires.
            if (_damageAccumulator >= Plugin.AutoTriggerDamageThreshold.Value
                && Time.time - _lastAutoTriggerTime > Plugin.AutoTriggerCooldownSeconds.Value)
            {
                Plugin.Log.LogInfo("[状态触发] 触发自动尖叫！");
                // State is reset before TriggerMandrakeScream, which may still skip when the
                // character is not fully conscious; the accumulated total is lost either way.
                _lastAutoTriggerTime = Time.time;
                _damageAccumulator = 0f;
                _damageWindowActive = false;
                TriggerMandrakeScream(Plugin.ScreamDuration.Value);
            }
        }

        /// <summary>是否在游戏中（本地角色活着）</summary>
        internal bool IsInGame()
        {
            var local = Character.localCharacter;
            return local != null && local.data != null && local.data.fullyConscious;
        }

        internal string GetAudioStatus()
        {
            // Reports only the general clip; the broadcast clip is not reflected here.
            if (_mandrakeClip != null)
                return $"已加载（{_clipSource}, gain={_clipGainFingerprint:F2}）";
            return "未加载（首次触发尖叫时自动加载）";
        }

        // ========== 药圣光环 ==========

        private IEnumerator ApplyMedicineSaintOverTime(float totalDuration)
        {
            // This runs before the first yield, while _medicineCoroutine still holds any earlier
            // aura, which is stopped here and the shared flag cleared; the check below then blocks
            // only when the flag is held elsewhere.
            if (_medicineCoroutine != null)
            {
                StopCoroutine(_medicineCoroutine);
                _medicineCoroutine = null;
                _medicineRunning = false;
            }

            if (_medicineRunning)
            {
                Plugin.Log.LogWarning("[药圣] 已有协程在运行，跳过");
                yield break;
            }

            _medicineRunning = true;

            float tickInterval = Plugin.SleepTickIntervalSeconds.Value;
            // 配置单位是"状态条满值 /s"（显示的 0~100），内部 CurrentStatus 是 0~1，
            // 所以速率要换算（除以 100）后再乘 tick 间隔得到每 tick 施加量。
            float ratePerSecond = Plugin.SleepRatePerSecond.Value / StatusDisplayMax;
            float radius = Plugin.SleepRadiusMeters.Value;

            float elapsed = 0f;
            float totalApplied = 0f;
            // Caps the total drowsiness added over one aura at a full bar, which is 1.0
            // internally.
            float maxTotal = 1f;

            bool warnedNotMaster = false;
            Plugin.Log.LogInfo($"[药圣] 开始：速率={Plugin.SleepRatePerSecond.Value}/s(100=满状态条), 间隔={tickInterval}s, 半径={radius}m");

            try
            {
                // Ends on whichever comes first, the duration or the cap; elapsed advances by the
                // nominal interval rather than by measured time.
                while (elapsed < totalDuration && totalApplied < maxTotal)
                {
                    yield return new WaitForSeconds(tickInterval);
                    elapsed += tickInterval;

                    var local = Character.localCharacter;
                    // When the local character is missing, the tick adds nothing to totalApplied,
                    // although elapsed has already advanced.
                    if (local == null) continue;

                    // 每 tick 在本地算好施加量
                    Vector3 center = local.Center;
                    // For example, a rate of 20 and an interval of 0.5 give 0.2 × 0.5 = 0.1 per
                    // tick, so the cap of 1 is reached after ten ticks; Min trims a final tick
                    // that would overshoot.
                    float amount = Mathf.Min(ratePerSecond * tickInterval, maxTotal - totalApplied);

                    // 光环必须由房主执行，非房主只累计预算。
                    if (!PhotonNetwork.IsMasterClient)
                    {
                        if (!warnedNotMaster)
                        {
                            warnedNotMaster = true;
                            Plugin.Log.LogWarning("[药圣] 你不是房主，无法修改队友状态（仅房主可广播他人状态变化）");
                        }
                        totalApplied += amount;   // 仍累计时间预算，避免非 master 空转
                        continue;
                    }

                    int affected = 0;
                    foreach (var c in Character.AllCharacters)
                    {
                        if (c == null || c.data == null || !c.data.fullyConscious) continue;
                        if (c.IsLocal) continue;
                        // Distance is measured from the local character's center, and characters
                        // that are not fully conscious or are local are skipped first.
                        if (Vector3.Distance(center, c.Center) > radius) continue;
                        if (ApplyMedicineSaintTo(c, amount)) affected++;
                    }

                    // The amount counts toward the cap once per tick, not once per affected
                    // character, and it counts even when nobody is in range.
                    totalApplied += amount;
                    Plugin.Log.LogInfo($"[药圣] tick: +{amount * StatusDisplayMax:F1} 昏睡 (累计={totalApplied * StatusDisplayMax:F1}/{StatusDisplayMax}, 影响={affected}人)");
                }
            }
            finally
            {
                // Clears the shared flag when the loop finishes or throws.
                _medicineRunning = false;
            }

            Plugin.Log.LogInfo($"[药圣] 结束：耗时={elapsed:F1}s, 累计={totalApplied * StatusDisplayMax:F1}/{StatusDisplayMax}");
            _medicineCoroutine = null;
        }

        /// <summary>
        /// 向目标施加药圣状态：增加 Drowsy(昏睡) + 清除可移除负面状态。
        /// 通过 RPC_ApplyStatusesFromFloatArray 广播给全体。
        /// </summary>
        private bool ApplyMedicineSaintTo(Character target, float amount)
        {
            try
            {
                // Returns false without sending when any required reference is missing, so the
                // caller's affected count excludes that character.
                if (target.refs == null || target.refs.afflictions == null || target.refs.view == null) return false;

                var afflictions = target.refs.afflictions;
                // 数组长度随 STATUSTYPE 枚举数量自适应
                float[] statuses = new float[StatusCount];

                // 增加昏睡
                statuses[(int)CharacterAfflictions.STATUSTYPE.Drowsy] += amount;

                // 清除可移除负面状态（最多 amount 量）
                float toRemove = amount;
                // Removal shares one budget equal to amount and walks RemovableStatuses in order;
                // for example, amount 0.1 with poison 0.04 and injury 0.3 removes 0.04 poison and
                // 0.06 injury, leaving later types untouched.
                for (int i = 0; i < RemovableStatuses.Length && toRemove > 0f; i++)
                {
                    var type = RemovableStatuses[i];
                    // Reads this client's view of the target's statuses, so the size of each
                    // removal follows local state.
                    float current = afflictions.GetCurrentStatus(type);
                    if (current <= 0f) continue;
                    float delta = Mathf.Min(current, toRemove);
                    // Removal is written as a negative entry and drowsiness as a positive one in
                    // the same array, which is sent in a single call.
                    statuses[(int)type] -= delta;
                    toRemove -= delta;
                }

                // RpcTarget.All runs the call on every client, including this one.
                target.refs.view.RPC("RPC_ApplyStatusesFromFloatArray", RpcTarget.All, new object[] { statuses });
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[药圣] 施加失败：{ex.Message}");
                return false;
            }
        }

        /// <summary>STATUSTYPE 枚举共有多少个（用于分配与 RPC 匹配的 float 数组）。</summary>
        private static readonly int StatusCount = Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)).Length;

        /// <summary>
        /// 药圣可移除的负面状态类型（按顺序清除）：
        /// Poison(0) Injury(3) Hot(10) Cold(11) Bleeding(14) Hunger(2) Thirst(8) Weight(1)
        /// 昏睡(Drowsy) 由药圣自身授予，不在此列。
        /// </summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] RemovableStatuses = new[]
        {
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Bleeding,
            CharacterAfflictions.STATUSTYPE.Hunger,
            CharacterAfflictions.STATUSTYPE.Thirst,
            CharacterAfflictions.STATUSTYPE.Weight,
        };
    }
}
