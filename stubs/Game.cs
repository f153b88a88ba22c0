// Plain stand-in for the game's own types, written from the mod's calls: characters with their
// statuses and voice handler, the mandrake and the sound-effect assets. Methods the mod patches
// are NoInlining so that a patch is never skipped.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;

public class Character : MonoBehaviour
{
    public sealed class CharacterData
    {
        public bool fullyConscious = true;
    }

    public sealed class CharacterRefs
    {
        public PhotonView view;
        public CharacterAfflictions afflictions;
    }

    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();

    public bool IsLocal => this == localCharacter;
    public Vector3 Center => transform.position;

    private void Awake()
    {
        refs.view = GetComponent<PhotonView>();
        refs.afflictions = GetComponent<CharacterAfflictions>();
        if (refs.afflictions != null) refs.afflictions.character = this;
        AllCharacters.Add(this);
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    /// <summary>The members the mod names, at the values its comments give.</summary>
    public enum STATUSTYPE
    {
        Poison, Weight, Hunger, Injury, Curse, Drowsy, Thorns, Spores,
        Thirst, Web, Hot, Cold, Bleed, Petrify, Bleeding, Venus,
    }

    public Character character;
    private readonly float[] _statuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    /// <summary>Adds to a status, kept within 0–1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStatus(STATUSTYPE statusType, float amount, bool fromRpc = false, bool playEffects = true, bool notify = true, bool ignoreCap = false)
    {
        _statuses[(int)statusType] = Mathf.Clamp01(_statuses[(int)statusType] + amount);
    }

    public float GetCurrentStatus(STATUSTYPE statusType) => _statuses[(int)statusType];

    /// <summary>Adds each entry to the status at its index; negative entries subtract.</summary>
    public void RPC_ApplyStatusesFromFloatArray(float[] deltas)
    {
        for (int i = 0; i < deltas.Length && i < _statuses.Length; i++)
            _statuses[i] = Mathf.Clamp01(_statuses[i] + deltas[i]);
    }
}

public class CharacterVoiceHandler : MonoBehaviour
{
    private Recorder m_Recorder;
    public bool transmitting;

    private void Awake()
    {
        m_Recorder = GetComponent<Recorder>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        PushToTalk();
    }

    /// <summary>Transmits while the push-to-talk key is held; this host holds none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PushToTalk()
    {
        transmitting = false;
        if (m_Recorder != null) m_Recorder.TransmitEnabled = transmitting;
    }
}

public class Mandrake : MonoBehaviour
{
    private bool _screaming;

    public bool screaming
    {
        get => _screaming;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _screaming = value;
    }
}

public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips;
}
