/*
 * Broadcasts an audio clip through the local player's Photon voice Recorder for a set time, then
 * puts the microphone setup back. VoiceInjector keeps one static instance, and StartScream and
 * StopScream route to it. BeginScream saves the Recorder's source, clip, loop and transmit values
 * and the WebRTC DSP flags, overwrites them by reflection and restarts recording. While
 * IsScreaming is true, the Harmony prefix skips CharacterVoiceHandler.Update for the local
 * character and forces transmission on, and LateUpdate sets the transmit flag again each frame.
 * Update ends the scream once its end time passes, and RestoreSettings writes the saved values
 * back and restarts recording.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Voice.Unity;
using UnityEngine;

namespace MandrakeKing
{
/// Forces the local Recorder to transmit while a scream is in progress
/// and skips CharacterVoiceHandler.Update for that time.
[HarmonyPatch(typeof(global::CharacterVoiceHandler), "Update")]
internal static class Patch_VoiceUpdate
{
    /// <summary>
    /// Counts the frames in which the prefix replaced the game's Update; LogVoiceDiagnostics prints
    /// this count.
    /// </summary>
    internal static volatile int ForcedCount;
    /// <summary>
    /// Environment.TickCount, in milliseconds, at the most recent skipped Update.
    /// </summary>
    internal static volatile int LastSkipTick;

    /// field lookup for the game's own Recorders
    private static FieldInfo _recorderField;

    /// <summary>
    /// Returning true lets the original Update run. It returns false, which skips it, only when a
    /// scream is active and the handler belongs to the local character, so other characters'
    /// handlers update as usual.
    /// </summary>
    private static bool Prefix(CharacterVoiceHandler __instance)
    {
        if (!VoiceInjector.IsScreaming)
            return true;
        // GetComponentInParent also checks the handler's own GameObject; a handler with no
        // Character above it gets null and falls through to the original Update.
        var ch = __instance.GetComponentInParent<Character>();
        if (ch == null || !ch.IsLocal)
            return true;

        // The lookup is cached after the first success; if the field is not found it stays null
        // and is retried on the next call, while the handler's own flag below is still set.
        if (_recorderField == null)
        {
            _recorderField = typeof(CharacterVoiceHandler).GetField(
                "m_Recorder", BindingFlags.Instance | BindingFlags.NonPublic);
        }
        var recorder = _recorderField?.GetValue(__instance) as Recorder;
        if (recorder != null)
            recorder.TransmitEnabled = true;
        // Marks the handler as transmitting for the frames in which its Update does not run.
        __instance.transmitting = true;

        ForcedCount++;
        LastSkipTick = Environment.TickCount;
        return false;
    }
}


/// <summary>
/// Awake registers this component as the static instance that the static entry points and the patch
/// use; OnDestroy clears that reference only if it still points here.
/// </summary>
internal sealed class VoiceInjector : MonoBehaviour
{
    private static VoiceInjector _instance;
    /// <summary>
    /// False when no instance exists, so the patch lets the game's Update run before the component
    /// is created or after it is destroyed.
    /// </summary>
    public static bool IsScreaming => _instance?._isScreaming ?? false;

    private Recorder _recorder;
    private FieldInfo _sourceTypeField;
    private FieldInfo _audioClipField;
    private FieldInfo _transmitEnabledField;
    private FieldInfo _loopAudioClipField;
    private FieldInfo _voiceField;
    private FieldInfo _inputSourceField;
    private MethodInfo _restartRecordingMethod;
    private PropertyInfo _transmitEnabledProp;
    private PropertyInfo _recordingEnabledProp;
    private PropertyInfo _samplingRateProp;

    private bool _isScreaming;
    /// <summary>
    /// Time.time at which Update calls EndScream: the start time plus the duration.
    /// </summary>
    private float _screamEndTime;
    /// <summary>
    /// Diagnostics schedule: the first log comes 0.4 s after the start, the next 1.2 s later, and
    /// at most two per scream.
    /// </summary>
    private float _diagNextTime;
    private int _diagCount;
    /// <summary>
    /// Captured in BeginScream before anything is overwritten, and written back by RestoreSettings.
    /// The source type and clip are held as object because they are moved through reflection.
    /// </summary>
    private object _originalSourceType;
    private object _originalAudioClip;
    private bool _originalTransmitEnabled;
    private bool _originalLoopAudioClip;

    /// <summary>
    /// Kept once found; _hasWebrtcDsp records whether the search succeeded, and the two flags below
    /// hold the DSP values to restore.
    /// </summary>
    private WebRtcAudioDsp _webrtcDsp;
    private bool _hasWebrtcDsp;
    private bool _originalAec;
    private bool _originalBypass;

    /// <summary>
    /// Recorder 的 "voice" 字段（用于读取编码采样率）
    /// </summary>
    private static FieldInfo _rateVoiceField;

    /// <summary>
    /// Reads the rate from the Recorder's private voice object through its Info.SamplingRate
    /// property. It uses the instance's Recorder when there is one, or else finds one the same way
    /// FindRecorder does. It returns 0 when there is no local character, handler, Recorder, voice
    /// or info, or when any step throws, so 0 means the rate could not be read.
    /// </summary>
    internal static int GetEncodedSampleRate()
    {
        try
        {
            var recorder = _instance?._recorder;
            if (recorder == null)
            {
                var localChar = Character.localCharacter;
                if (localChar == null)
                    return 0;

                var handlers = localChar.transform.GetComponentsInChildren<global::CharacterVoiceHandler>(true);
                if (handlers == null || handlers.Length == 0)
                    return 0;

                recorder = handlers[0].GetComponent<Recorder>();
            }
            if (recorder == null)
                return 0;

            // Cached in a static field, apart from the instance's _voiceField, because this method
            // can run without an instance.
            if (_rateVoiceField == null)
                _rateVoiceField = typeof(Recorder).GetField("voice", BindingFlags.Instance | BindingFlags.NonPublic);

            object voice = _rateVoiceField?.GetValue(recorder);
            if (voice == null)
                return 0;

            // Properties are looked up by name on the runtime type on each call; a missing
            // property yields null and the method returns 0.
            object info = voice.GetType().GetProperty("Info")?.GetValue(voice);
            if (info == null)
                return 0;

            object rate = info.GetType().GetProperty("SamplingRate")?.GetValue(info);
            // Convert.ToInt32 accepts any boxed numeric type; for example a boxed 48000 returns
            // 48000.
            return rate == null ? 0 : Convert.ToInt32(rate);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Does nothing when no instance exists. The clip is written into the Recorder's private clip
    /// field by reflection, so its type must fit that field, or BeginScream's catch restores the
    /// settings.
    /// </summary>
    public static void StartScream(object clip, float duration)
    {
        _instance?.BeginScream(clip, duration);
    }

    public static void StopScream()
    {
        _instance?.EndScream();
    }

    private void Awake()
    {
        _instance = this;
        // The reflection lookups happen here, before the instance can receive any BeginScream
        // call.
        CacheReflection();
    }

    private void Start()
    {
        // The local character may not exist yet; Update retries FindRecorder each frame while
        // _recorder is null.
        FindRecorder();
    }

    private void Update()
    {
        if (_recorder == null)
            FindRecorder();

        // With _diagNextTime set 0.4 s after the start and 1.2 s between logs, logs fire about 0.4
        // s and 1.6 s into a scream; after that _diagCount is 2 and no more are written.
        if (_isScreaming && _diagCount < 2 && Time.time >= _diagNextTime)
        {
            _diagCount++;
            _diagNextTime = Time.time + 1.2f;
            LogVoiceDiagnostics(_diagCount);
        }

        // For example, a 3 s scream started at Time.time 10 ends on the first frame at or after
        // 13.
        if (_isScreaming && Time.time >= _screamEndTime)
            EndScream();
    }

    /// <summary>
    /// Every reflective read falls back to "?" or "null" when the member or value is missing, and
    /// any exception becomes a warning, so logging does not break out of Update.
    /// </summary>
    private void LogVoiceDiagnostics(int n)
    {
        try
        {
            object voice = _voiceField?.GetValue(_recorder);
            string voiceType = voice?.GetType().Name ?? "null";
            string voiceTransmit = "?", voiceSending = "?", voiceFramesSent = "?", localUserStatus = "null";
            if (voice != null)
            {
                var vt = voice.GetType();
                voiceTransmit = vt.GetProperty("TransmitEnabled")?.GetValue(voice)?.ToString() ?? "?";
                voiceSending = vt.GetProperty("IsCurrentlyTransmitting")?.GetValue(voice)?.ToString() ?? "?";
                voiceFramesSent = vt.GetProperty("FramesSent")?.GetValue(voice)?.ToString() ?? "?";
                var lu = vt.GetProperty("LocalUserServiceable")?.GetValue(voice);
                localUserStatus = lu?.GetType().Name ?? "null";
            }
            object inputSource = _inputSourceField?.GetValue(_recorder);
            string inputSourceType = inputSource?.GetType().Name ?? "null";

            int rate = 0;
            // A failed conversion is ignored and leaves rate at 0, and Convert.ToInt32(null) also
            // gives 0.
            try { rate = Convert.ToInt32(_samplingRateProp?.GetValue(_recorder)); } catch { }

            Plugin.Log.LogInfo($"[语音注入][诊断#{n}] src={inputSourceType}"
                + $", 录音={_recordingEnabledProp?.GetValue(_recorder)}"
                + $", 采样率={rate}"
                + $", Rec.Transmit={_transmitEnabledProp?.GetValue(_recorder)}"
                + $", voice={voiceType}, v.Transmit={voiceTransmit}, sending={voiceSending}, framesSent={voiceFramesSent}, userServiceable={localUserStatus}"
                + $", dsp={(_hasWebrtcDsp ? (_webrtcDsp != null ? (_webrtcDsp.Bypass ? "Bypass" : $"AEC={_webrtcDsp.AEC}") : "?") : "无")}"
                + $", PushToTalk强制={Patch_PushToTalk.ForcedCount}"
                + $", Update跳过={Patch_VoiceUpdate.ForcedCount}"
            );
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[语音注入][诊断] 异常：" + ex.Message);
        }
    }

    /// <summary>
    /// Runs after the frame's Update calls, so forcing transmit here overrides a value set on the
    /// Recorder earlier in the same frame.
    /// </summary>
    private void LateUpdate()
    {
        if (_isScreaming && _recorder != null)
        {
            try
            {
                _transmitEnabledProp?.SetValue(_recorder, true);
            }
            catch { }
        }
    }

    private void OnDestroy()
    {
        // The Recorder is put back only if a scream was still active when the component was
        // destroyed.
        if (_isScreaming)
            RestoreSettings();
        if (_instance == this)
            _instance = null;
    }

    // ---- 反射 ----

    private void CacheReflection()
    {
        // Each member is looked up by name once; a missing member leaves its cache null.
        // BeginScream requires sourceType, audioClip and RestartRecording, and the other members
        // are used behind null checks.
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
        var type = typeof(Recorder);

        _sourceTypeField = type.GetField("sourceType", Flags);
        _audioClipField = type.GetField("audioClip", Flags);
        _transmitEnabledField = type.GetField("transmitEnabled", Flags);
        _loopAudioClipField = type.GetField("loopAudioClip", Flags);
        _voiceField = type.GetField("voice", Flags);
        _inputSourceField = type.GetField("inputSource", Flags);
        _restartRecordingMethod = type.GetMethod("RestartRecording", BindingFlags.Instance | BindingFlags.Public);
        _transmitEnabledProp = type.GetProperty("TransmitEnabled", BindingFlags.Instance | BindingFlags.Public);
        _recordingEnabledProp = type.GetProperty("RecordingEnabled", BindingFlags.Instance | BindingFlags.Public);
        _samplingRateProp = type.GetProperty("SamplingRate", BindingFlags.Instance | BindingFlags.Public);

        Plugin.Log.LogInfo(
            $"[语音注入] 反射缓存：sourceType={_sourceTypeField != null}" +
            $", audioClip={_audioClipField != null}" +
            $", loop={_loopAudioClipField != null}" +
            $", restart={_restartRecordingMethod != null}" +
            $", transmit={_transmitEnabledProp != null}" +
            $", voice={_voiceField != null}");
    }

    /// <summary>
    /// Takes the Recorder on the first CharacterVoiceHandler under the local character, searching
    /// inactive children too. It replaces and logs only when it finds a different Recorder.
    /// </summary>
    private void FindRecorder()
    {
        var localChar = Character.localCharacter;
        if (localChar == null)
            return;

        var handlers = localChar.transform.GetComponentsInChildren<global::CharacterVoiceHandler>(true);
        if (handlers == null || handlers.Length == 0)
            return;

        var rec = handlers[0].GetComponent<Recorder>();
        if (rec != null && rec != _recorder)
        {
            _recorder = rec;
            Plugin.Log.LogInfo("[语音注入] 找到 Recorder 组件");
        }
    }

    // ---- WebRTC 回声消除（AEC）----

    /// <summary>
    /// 查找与 Recorder 关联的 WebRtcAudioDsp 组件（自身、父级或子级）。
    /// </summary>
    private void FindWebrtcDsp()
    {
        if (_recorder == null)
            return;
        // Once a DSP is found it is kept; when none is found, the search runs again on the next
        // call.
        if (_webrtcDsp != null)
            return;

        // The search goes through the Recorder's own object, then its parents, then its children
        // including inactive ones, and the first match wins.
        _webrtcDsp = _recorder.GetComponent<WebRtcAudioDsp>();
        if (_webrtcDsp == null)
            _webrtcDsp = _recorder.GetComponentInParent<WebRtcAudioDsp>();
        if (_webrtcDsp == null)
            _webrtcDsp = _recorder.GetComponentInChildren<WebRtcAudioDsp>(true);
        _hasWebrtcDsp = _webrtcDsp != null;
    }

    /// <summary>
    /// Saves the DSP's AEC and Bypass values and then turns bypass on and AEC off; it does nothing
    /// without a DSP.
    /// </summary>
    private void SuppressWebrtcEcho()
    {
        FindWebrtcDsp();
        if (!_hasWebrtcDsp) return;

        try
        {
            _originalAec = _webrtcDsp.AEC;
            _originalBypass = _webrtcDsp.Bypass;
            _webrtcDsp.Bypass = true;
            _webrtcDsp.AEC = false;
            Plugin.Log.LogInfo("[语音注入] 已临时关闭 WebRTC 回声消除（AEC）");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[语音注入] 关闭 AEC 失败：" + ex.Message);
        }
    }

    private void RestoreWebrtcEcho()
    {
        // Writes back the values saved by SuppressWebrtcEcho.
        if (!_hasWebrtcDsp || _webrtcDsp == null) return;
        try
        {
            _webrtcDsp.Bypass = _originalBypass;
            _webrtcDsp.AEC = _originalAec;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[语音注入] 恢复 AEC 失败：" + ex.Message);
        }
    }

    // ---- 游戏流程 ----

    private void BeginScream(object clip, float duration)
    {
        // A second call during a scream is ignored, so the originals saved by the first call are
        // not overwritten with the scream's own values.
        if (_isScreaming)
            return;

        if (_recorder == null)
            FindRecorder();
        if (_recorder == null)
            return;

        // Without these three members the Recorder could not be switched or restarted, so the
        // scream is refused before anything changes.
        if (_sourceTypeField == null || _audioClipField == null || _restartRecordingMethod == null)
        {
            Plugin.Log.LogWarning("[语音注入] 反射不完整，无法启动");
            return;
        }

        try
        {
            _originalSourceType = _sourceTypeField.GetValue(_recorder);
            _originalAudioClip = _audioClipField.GetValue(_recorder);
            // A missing field makes the saved value default to true; the null-conditional keeps a
            // missing field from throwing.
            _originalTransmitEnabled = (bool)(_transmitEnabledField?.GetValue(_recorder) ?? true);
            _originalLoopAudioClip = (bool)(_loopAudioClipField?.GetValue(_recorder) ?? true);

            var sourceTypeEnumType = _sourceTypeField.FieldType;
            // Stores the member whose underlying value is 1 of whatever enum type the sourceType
            // field has.
            _sourceTypeField.SetValue(_recorder, Enum.ToObject(sourceTypeEnumType, 1));
            _audioClipField.SetValue(_recorder, clip);
            _loopAudioClipField?.SetValue(_recorder, false);

            // 临时关闭回声消除，避免叫声被 AEC 当回声压制
            SuppressWebrtcEcho();

            _isScreaming = true;
            // For example, duration 3 at Time.time 10 gives an end time of 13.
            _screamEndTime = Time.time + duration;
            _diagNextTime = Time.time + 0.4f;
            _diagCount = 0;

            _transmitEnabledProp?.SetValue(_recorder, true);

            // Invoked after all fields are set. Reflection wraps exceptions thrown inside the
            // method in TargetInvocationException, which is why the catch logs InnerException's
            // message when there is one.
            _restartRecordingMethod.Invoke(_recorder, null);

            Plugin.Log.LogInfo($"[语音注入] 已切换到 AudioClip 模式，叫声广播中（{duration:F1}s）");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[语音注入] 启动失败：" + (ex.InnerException?.Message ?? ex.Message));
            // Writes back whatever was saved and clears the flag, so the game's voice Update is no
            // longer skipped.
            RestoreSettings();
            _isScreaming = false;
        }
    }

    private void EndScream()
    {
        if (!_isScreaming)
            return;

        // Cleared before the restore, so the patch stops skipping the game's Update even if the
        // restore fails.
        _isScreaming = false;
        RestoreSettings();
        Plugin.Log.LogInfo("[语音注入] 已恢复麦克风模式");
    }

    private void RestoreSettings()
    {
        // Does nothing without a Recorder; otherwise it sets both the private transmit field and
        // the public property to the saved value, restores the DSP, and restarts recording. If any
        // step throws, one more restart is attempted and its failure is ignored.
        if (_recorder == null)
            return;

        try
        {
            _sourceTypeField?.SetValue(_recorder, _originalSourceType);
            _audioClipField?.SetValue(_recorder, _originalAudioClip);
            _loopAudioClipField?.SetValue(_recorder, _originalLoopAudioClip);
            _transmitEnabledField?.SetValue(_recorder, _originalTransmitEnabled);
            _transmitEnabledProp?.SetValue(_recorder, _originalTransmitEnabled);

            // AEC 放回去
            RestoreWebrtcEcho();

            _restartRecordingMethod?.Invoke(_recorder, null);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[语音注入] 恢复失败：" + (ex.InnerException?.Message ?? ex.Message));
            try
            {
                _restartRecordingMethod?.Invoke(_recorder, null);
            }
            catch { }
        }
    }
}
}
