// Plain stand-in for Photon networking (PUN) and Photon Voice: no network or voice server exists
// here. An RPC is delivered to the method of that name on the view's own object, which stands in
// for the network; the Recorder keeps the fields the mod reflects on and rebuilds its voice on
// every restart.
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>Set by the host: this client is the room's master client.</summary>
        public static bool IsMasterClient { get; set; } = true;
    }

    public enum RpcTarget { All }

    public class PhotonView : MonoBehaviour
    {
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var component in gameObject.Components.OfType<MonoBehaviour>())
            {
                var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                method?.Invoke(component, parameters);
            }
        }
    }
}

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public enum InputSourceType { Microphone = 0, AudioClip = 1 }

        public sealed class VoiceInfo
        {
            public int SamplingRate { get; set; }
        }

        /// <summary>The outgoing voice, made when recording starts.</summary>
        public sealed class LocalVoice
        {
            public VoiceInfo Info { get; set; }
        }

#pragma warning disable CS0649 // the mod sets these by reflection
        private InputSourceType sourceType;
        private AudioClip audioClip;
        private bool transmitEnabled;
        private bool loopAudioClip = true;
        private LocalVoice voice;
        private object inputSource;
#pragma warning restore CS0649

        public bool TransmitEnabled { get => transmitEnabled; set => transmitEnabled = value; }
        public bool RecordingEnabled { get; set; } = true;
        public int SamplingRate => 48000;

        private void Start()
        {
            if (RecordingEnabled) RestartRecording();
        }

        /// <summary>Takes up the current source and builds a new voice at the sampling rate.</summary>
        public void RestartRecording()
        {
            inputSource = sourceType == InputSourceType.AudioClip ? (object)audioClip : "Microphone";
            voice = new LocalVoice { Info = new VoiceInfo { SamplingRate = SamplingRate } };
        }

        public override string ToString() =>
            $"source={sourceType} input={inputSource ?? "none"} clip={(audioClip == null ? "none" : audioClip.ToString())} loop={loopAudioClip} rate={voice?.Info.SamplingRate} transmit={transmitEnabled}";
    }

    public class WebRtcAudioDsp : MonoBehaviour
    {
        public bool AEC { get; set; } = true;
        public bool Bypass { get; set; }
    }
}
