using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MandrakeKing.Tests
{
    /// <summary>
    /// The example's host, loaded once (the stand-ins keep their state in statics), with its config
    /// folder in a temporary directory that holds one saved value before the load.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        public const string SavedRadius = "Effect Radius Meters = 20";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "mandrakeking-" + Guid.NewGuid().ToString("N"));
        private Host _host;

        public HostFixture()
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(ConfigFile, "[RealMandrake]\n" + SavedRadius + "\n");
            LoadLog = Capture(() => _host = new Host(Path.Combine(AppContext.BaseDirectory, "MandrakeKing.dll"), _dir));
            ConfigAtLoad = Config;
        }

        public string ConfigFile => Path.Combine(_dir, Plugin.Id + ".cfg");
        public string Config => File.ReadAllText(ConfigFile);
        public string LoadLog { get; }
        public string ConfigAtLoad { get; }

        /// <summary>Runs the example's commands and returns what it printed.</summary>
        public string Run(params string[] lines) => Capture(() =>
        {
            foreach (var line in lines) _host.Execute(line);
        });

        /// <summary>Lets any scream and cooldown run out and clears every character's statuses.</summary>
        public void Reset()
        {
            var statuses = Enum.GetNames(typeof(CharacterAfflictions.STATUSTYPE));
            Run(new[] { "master on", "mandrake off", "wait 6" }
                .Concat(new[] { "Player", "Friend", "Faraway" }.SelectMany(c => statuses.Select(s => $"status {c} {s} -1")))
                .ToArray());
        }

        private static string Capture(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        public void Dispose() => Directory.Delete(_dir, true);
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
