// The start: a console program that plays the host's part, since no game, engine or loader exists
// here. It builds the scene the game would have, loads the plug-in as the loader does, then reads
// one command a line from standard input, runs the engine's frames and prints the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        // The plug-in is looked for beside the program's own files, not in the working folder. The
        // Host constructor loads it and builds the scene before any command is read.
        var host = new Host(Path.Combine(AppContext.BaseDirectory, "MandrakeKing.dll"));
        // Each input line is one command. The loop ends at the end of standard input, where
        // ReadLine gives null.
        for (string line; (line = Console.ReadLine()) != null;)
            host.Execute(line);
    }
}

/// <summary>
/// Owns the scene and turns each text command into queued input followed by engine frames. Every
/// command that queues input runs one frame, so that frame's OnGUI passes see the event before the
/// queue is cleared.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Seconds added to game time per frame, so a wait of 1 second runs 1 / 0.05 = 20 frames.
    /// </summary>
    public const float FrameSeconds = 0.05f;

    /// <summary>
    /// Keyed by GameObject name without regard to case, so "status friend Drowsy 0.5" reaches the
    /// character named Friend. A second character of the same name would replace the first in this
    /// table.
    /// </summary>
    private readonly Dictionary<string, Character> _characters = new Dictionary<string, Character>(StringComparer.OrdinalIgnoreCase);
    private readonly Mandrake _mandrake;
    private readonly Recorder _recorder;
    private readonly WebRtcAudioDsp _dsp;
    private readonly CharacterVoiceHandler _voiceHandler;

    /// <summary>
    /// The game's start: the loader loads the plug-in, then the level's scene is built and its first
    /// frame runs. A config folder, when given, replaces the loader's default.
    /// </summary>
    public Host(string pluginPath, string configPath = null)
    {
        // Must come before Load, because each plug-in reads Paths.ConfigPath in its constructor to
        // place its config file, and that constructor runs when Load adds it.
        if (configPath != null) Paths.ConfigPath = configPath;
        // Plug-ins are added, and their Awake runs, before any character exists. Their Start waits
        // for the first frame at the end of this constructor, when the scene is complete.
        Load(pluginPath);

        // Set only after AddCharacter returns, so Character.Awake runs while localCharacter is
        // still unset. IsLocal is true for Player only from here on.
        Character.localCharacter = AddCharacter("Player", 0f);
        var voice = new GameObject("Voice");
        // Parenting the voice object under the player lets a search up from the voice components,
        // or down from the player, find them.
        voice.transform.parent = Character.localCharacter.transform;
        // Recorder goes on before CharacterVoiceHandler. The handler's Awake runs at once and
        // looks up the Recorder on the same object, so in the other order it would find none.
        _recorder = voice.AddComponent<Recorder>();
        _dsp = voice.AddComponent<WebRtcAudioDsp>();
        _voiceHandler = voice.AddComponent<CharacterVoiceHandler>();
        // Placed along x from the player at the origin: Friend is 6 units away and Faraway 40.
        AddCharacter("Friend", 6f);
        AddCharacter("Faraway", 40f);

        _mandrake = new GameObject("Mandrake").AddComponent<Mandrake>();
        // The assets are constructed but not stored. Every Object registers itself when made, so
        // they stay findable through Resources.FindObjectsOfTypeAll.
        AddSfx("SFX Mandrake Scream", "Mandrake_Scream", 440f);
        AddSfx("SFX Wind", "Wind", 110f);
        PlayerLoop.Frame(FrameSeconds);
    }

    private Character AddCharacter(string name, float x)
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(x, 0f, 0f);
        go.AddComponent<PhotonView>();
        go.AddComponent<CharacterAfflictions>();
        return _characters[name] = go.AddComponent<Character>();
    }

    /// <summary>A sound-effect asset holding one second of a plain tone.</summary>
    private static void AddSfx(string name, string clipName, float hz)
    {
        // 44100 samples at 44100 Hz in one channel make exactly one second.
        var clip = AudioClip.Create(clipName, 44100, 1, 44100, false);
        // Sample i is 0.5 · sin(2π · hz · i / 44100), which is half scale. For 440 Hz that holds
        // 440 whole cycles across the second.
        clip.SetData(Enumerable.Range(0, 44100).Select(i => 0.5f * (float)Math.Sin(2 * Math.PI * hz * i / 44100)).ToArray(), 0);
        new SFX_Instance { name = name, clips = new[] { clip } };
    }

    /// <summary>As the loader does: each plug-in type in the assembly goes on a new GameObject.</summary>
    private static void Load(string pluginPath)
    {
        var assembly = Assembly.LoadFrom(pluginPath);
        // A type must both derive from BaseUnityPlugin and carry BepInPlugin. Each match gets its
        // own GameObject named after the type, and AddComponent constructs it and runs its Awake
        // at once.
        foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            new GameObject(type.FullName).AddComponent(type);
    }

    public void Execute(string line)
    {
        // Words are split on spaces only. Rest is the trimmed text after the first word, so for
        // "set Volume = 0.5" it is "Volume = 0.5".
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with # are skipped without an echo, so a script of
        // commands can hold comments.
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        Console.WriteLine("> " + line.Trim());
        string rest = line.Trim().Substring(words[0].Length).Trim();
        try
        {
            switch (words[0])
            {
                case "key":
                    // The key name is matched without regard to case, and an unknown one throws
                    // ArgumentException, caught below. The key counts as pressed for this one
                    // frame only.
                    PlayerLoop.QueueKey(Enum.Parse<KeyCode>(rest, true));
                    PlayerLoop.Frame(FrameSeconds);
                    break;
                case "click":
                    PlayerLoop.QueueClick(rest);
                    PlayerLoop.Frame(FrameSeconds);
                    break;
                // Splits at the first =, so a value may itself contain =. For "Volume = 0.5" the
                // label is "Volume " and the value is "0.5"; QueueSet trims the label. With no =
                // the command falls through to the help text.
                case "set" when rest.Contains('='):
                    int eq = rest.IndexOf('=');
                    PlayerLoop.QueueSet(rest.Substring(0, eq), rest.Substring(eq + 1).Trim());
                    PlayerLoop.Frame(FrameSeconds);
                    break;
                case "mouse" when words.Length == 4:
                    // Any word other than down or drag is taken as up. The guard above only
                    // requires exactly three words after the command.
                    var type = words[1] == "down" ? EventType.MouseDown : words[1] == "drag" ? EventType.MouseDrag : EventType.MouseUp;
                    PlayerLoop.QueueMouse(type, new Vector2(Number(words[2]), Number(words[3])));
                    PlayerLoop.Frame(FrameSeconds);
                    break;
                case "wait":
                    // Frames = round(seconds / 0.05). So wait 1 gives 20 frames, wait 0.02 rounds
                    // 0.4 to 0 and runs none, and a negative time also runs none.
                    for (int i = (int)Math.Round(Number(rest) / FrameSeconds); i > 0; i--)
                        PlayerLoop.Frame(FrameSeconds);
                    break;
                case "status" when words.Length == 4:
                    // Adds the amount to the character's current status rather than setting it,
                    // and runs no frame.
                    _characters[words[1]].refs.afflictions.AddStatus(Enum.Parse<CharacterAfflictions.STATUSTYPE>(words[2], true), Number(words[3]));
                    break;
                case "mandrake":
                    // Any word but on, or none at all, turns it off; master below works the same
                    // way.
                    _mandrake.screaming = rest == "on";
                    break;
                case "master":
                    PhotonNetwork.IsMasterClient = rest == "on";
                    break;
                case "show":
                    Show();
                    break;
                default:
                    Console.WriteLine("commands: key <KeyCode> | click <text> | set <label text> = <value> | mouse down|drag|up <x> <y> | wait <seconds> | status <character> <STATUSTYPE> <amount> | mandrake on|off | master on|off | show");
                    break;
            }
        }
        catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is KeyNotFoundException)
        {
            Console.WriteLine("(" + ex.Message + ")");
        }
    }

    /// <summary>
    /// Invariant culture, so a dot is the decimal point whatever the machine's locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private void Show()
    {
        Console.WriteLine($"--- time {Time.time:F2} s; panel:");
        // ScreenText comes from the last Repaint. When nothing was drawn the list is empty, and
        // one "(closed)" row is printed instead.
        foreach (var row in PlayerLoop.ScreenText.DefaultIfEmpty("(closed)"))
            Console.WriteLine("  " + row);
        Console.WriteLine($"--- cursor visible: {Cursor.visible}");
        foreach (var (name, c) in _characters)
        {
            // Only statuses above zero are listed, each with at most four decimals, e.g. "Drowsy
            // 0.5".
            var statuses = Enum.GetValues<CharacterAfflictions.STATUSTYPE>()
                .Where(s => c.refs.afflictions.GetCurrentStatus(s) > 0f)
                .Select(s => string.Format(CultureInfo.InvariantCulture, "{0} {1:0.####}", s, c.refs.afflictions.GetCurrentStatus(s)));
            Console.WriteLine($"--- {name}: {string.Join(", ", statuses.DefaultIfEmpty("no statuses"))}");
        }
        Console.WriteLine($"--- recorder: {_recorder}");
        Console.WriteLine($"--- voice handler: transmitting={_voiceHandler.transmitting}");
        Console.WriteLine($"--- dsp: AEC={_dsp.AEC} Bypass={_dsp.Bypass}");
    }
}
