/*
 * Loads as a BepInEx plugin. Awake binds the configuration entries, applies the UI language
 * setting and all Harmony patches in the assembly, then creates one persistent host GameObject
 * carrying MandrakeKingCore and a PanelHost with the menu. The supported statuses and their
 * Chinese names, English names and defaults are parallel arrays in the same order. The per-status
 * auto-trigger entries follow that order too, so IsAutoTriggerStatus maps a status type to its
 * entry by position. OnDestroy removes the patches made under this plugin's Harmony id.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MandrakeKing
{
    [BepInPlugin(Id, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony instance id, so UnpatchAll(Id) in OnDestroy removes only the patches
        /// made under it.
        /// </summary>
        public const string Id = "com.peak.mandrakeking";
        public const string Name = "曼德拉草之王";
        public const string Version = "2.0.1";

        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Null until Awake has created the Harmony instance.
        /// </summary>
        internal static Harmony Harmony => Instance?._harmony;

        // ====== 配置 ======

        /// <summary>发出叫声的按键（默认 H）</summary>
        internal static ConfigEntry<KeyCode> SoundKey;

        /// <summary>恶作剧模式：1=仅音效 2=药圣曼德拉（催眠 + 移除等量其它负面状态）</summary>
        internal static ConfigEntry<int> PrankMode;

        /// <summary>单次叫声持续时间（秒）</summary>
        internal static ConfigEntry<float> ScreamDuration;

        // ====== 曼德拉草之王模式（受到状态损害时触发）======

        /// <summary>是否启用"状态刷新触发叫声"</summary>
        internal static ConfigEntry<bool> AutoTriggerEnabled;
        /// <summary>累计状态值达到多少才触发（100 = 一整个状态条）</summary>
        internal static ConfigEntry<float> AutoTriggerDamageThreshold;
        /// <summary>时间窗口（秒）：状态累计的时间范围</summary>
        internal static ConfigEntry<float> AutoTriggerTimeWindowSeconds;
        /// <summary>冷却时间（秒）：两次自动触发之间至少间隔</summary>
        internal static ConfigEntry<float> AutoTriggerCooldownSeconds;
        /// <summary>每一种状态是否计入自动触发，索引与 SupportedStatuses 对齐</summary>
        internal static ConfigEntry<bool>[] AutoTriggerStatusEnabled;

        /// <summary>开启后免疫曼德拉草的影响（昏睡）</summary>
        internal static ConfigEntry<bool> ImmunityEnabled;

        /// <summary>曼德拉草效果半径（米）</summary>
        internal static ConfigEntry<float> SleepRadiusMeters;
        /// <summary>每秒施加的昏睡量（状态条每秒进度，100=一整个状态条）</summary>
        internal static ConfigEntry<float> SleepRatePerSecond;
        /// <summary>每次施加的间隔（秒）</summary>
        internal static ConfigEntry<float> SleepTickIntervalSeconds;

        /// <summary>叫声 AudioClip 资源名（留空则自动从场景中的曼德拉草获取）</summary>
        internal static ConfigEntry<string> MandrakeAudioClipName;
        /// <summary>队友听到的增益</summary>
        internal static ConfigEntry<float> MandrakeGainForOthers;
        /// <summary>是否在本地播放（避免自己听不到）</summary>
        internal static ConfigEntry<bool> LocalMonitorEnabled;
        /// <summary>本地监听增益</summary>
        internal static ConfigEntry<float> LocalMonitorGain;

        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<bool> UseEnglish;
        internal static ConfigEntry<float> PanelScale;

        // ====== 状态元数据（按"自动触发"面板顺序）======

        private static readonly CharacterAfflictions.STATUSTYPE[] SupportedStatuses =
        {
            CharacterAfflictions.STATUSTYPE.Injury,   CharacterAfflictions.STATUSTYPE.Hunger,
            CharacterAfflictions.STATUSTYPE.Cold,    CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Curse,   CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Hot,     CharacterAfflictions.STATUSTYPE.Thorns,
            CharacterAfflictions.STATUSTYPE.Spores,  CharacterAfflictions.STATUSTYPE.Web,
            CharacterAfflictions.STATUSTYPE.Bleed,   CharacterAfflictions.STATUSTYPE.Petrify,
            CharacterAfflictions.STATUSTYPE.Venus,
        };

        /// <summary>
        /// Parallel to SupportedStatuses. The getters below return the index as text when it is out
        /// of range.
        /// </summary>
        private static readonly string[] StatusNamesCn =
        {
            "受伤", "饥饿", "寒冷",
            "中毒", "诅咒", "昏睡",
            "炎热", "荆棘", "孢子",
            "蛛网", "箭伤", "石化",
            "捕蝇草",
        };
        private static readonly string[] StatusNamesEn =
        {
            "Injury", "Hunger", "Cold", "Poison", "Curse",
            "Drowsy", "Hot", "Thorns", "Spores", "Web",
            "Arrow", "Petrify", "FlyTrap",
        };
        /// <summary>
        /// Defaults in the same order: Injury, Poison and Spores are on, and the other ten are off.
        /// </summary>
        private static readonly bool[] StatusDefaults =
        {
            true, false, false, true, false, false, false, false, true, false, false, false, false,
        };

        /// <summary>
        /// 13 entries; the three parallel arrays also hold 13 each, which BindAutoTriggerStatuses
        /// relies on.
        /// </summary>
        internal static int StatusCount => SupportedStatuses.Length;

        internal static string GetStatusNameCn(int index) =>
            (index >= 0 && index < StatusNamesCn.Length) ? StatusNamesCn[index] : index.ToString();
        internal static string GetStatusNameEn(int index) =>
            (index >= 0 && index < StatusNamesEn.Length) ? StatusNamesEn[index] : index.ToString();

        internal static int IndexOfStatus(CharacterAfflictions.STATUSTYPE statusType) =>
            Array.IndexOf(SupportedStatuses, statusType);

        /// <summary>
        /// Returns false before the entries are bound, for a status not in the list (IndexOf gives
        /// -1), or when the matching entry is off. For example, Poison is at index 3, so its answer
        /// is AutoTriggerStatusEnabled[3].Value, true by default.
        /// </summary>
        internal static bool IsAutoTriggerStatus(CharacterAfflictions.STATUSTYPE statusType)
        {
            var arr = AutoTriggerStatusEnabled;
            if (arr == null) return false;
            int i = IndexOfStatus(statusType);
            return i >= 0 && i < arr.Length && arr[i].Value;
        }

        private Harmony _harmony;
        internal static MandrakeKingCore Core;

        // ====== 生命周期 ======

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Config.Bind returns the value already saved in the config file when there is one,
            // and the default otherwise.
            SoundKey = Config.Bind(
                "Scream",
                "Sound Key",
                KeyCode.H,
                "手动发出曼德拉草叫声的按键 / Key that triggers the scream manually");
            // AcceptableValueRange makes BepInEx clamp values outside 1 to 2.
            PrankMode = Config.Bind(
                "Scream",
                "Prank Mode",
                1,
                new ConfigDescription(
                    "恶作剧模式：1=仅音效，2=药圣曼德拉（催眠周围队友并移除其等量其它负面状态）\nMode: 1 = sound only, 2 = Saint Mandrake",
                    new AcceptableValueRange<int>(1, 2)));

            ScreamDuration = Config.Bind(
                "Scream", "Scream Duration Seconds", 3f,
                new ConfigDescription("单次叫声持续时间（秒）/ Scream duration in seconds", new AcceptableValueRange<float>(0.1f, 30f)));

            // ---- 自动触发（状态刷新）----
            AutoTriggerEnabled = Config.Bind(
                "AutoTrigger", "Enabled", false,
                "状态自动触发叫声开关 / Trigger the scream automatically when configured statuses are gained");
            AutoTriggerDamageThreshold = Config.Bind(
                "AutoTrigger", "Status Threshold", 15f,
                new ConfigDescription(
                    "触发所需的累计状态量阈值（100 = 一整个状态条）",
                    new AcceptableValueRange<float>(1f, 100f)));
            AutoTriggerTimeWindowSeconds = Config.Bind(
                "AutoTrigger", "Time Window Seconds", 2f,
                new ConfigDescription(
                    "状态累计的时间窗口（秒）",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            AutoTriggerCooldownSeconds = Config.Bind(
                "AutoTrigger", "Cooldown Seconds", 5f,
                new ConfigDescription(
                    "自动触发后的冷却时间（秒）",
                    new AcceptableValueRange<float>(1f, 30f)));
            // Each status gets its own key in the AutoTrigger section, bound after the other
            // AutoTrigger entries.
            AutoTriggerStatusEnabled = BindAutoTriggerStatuses();

            // ---- 曼德拉草免疫 ----
            ImmunityEnabled = Config.Bind(
                "Immunity", "Mandrake Drowsy Immunity", true,
                "开启后免疫曼德拉草造成的昏睡（游戏内曼德拉草，或本 Mod 的叫声广播）");

            // ---- 药圣曼德拉真实范围效果 ----
            SleepRadiusMeters = Config.Bind(
                "RealMandrake", "Effect Radius Meters", 15f,
                new ConfigDescription(
                    "模式2「药圣曼德拉」的作用半径（米）",
                    new AcceptableValueRange<float>(5f, 50f)));
            SleepRatePerSecond = Config.Bind(
                "RealMandrake", "Sleep Rate Per Second", 5f,
                new ConfigDescription(
                    "模式2 每秒施加的昏睡进度（100 = 一整个状态条）",
                    new AcceptableValueRange<float>(0.5f, 100f)));
            SleepTickIntervalSeconds = Config.Bind(
                "RealMandrake", "Sleep Tick Interval Seconds", 0.25f,
                new ConfigDescription(
                    "模式2 施加间隔（秒）",
                    new AcceptableValueRange<float>(0.05f, 2f)));

            // ---- 音频 ----
            MandrakeAudioClipName = Config.Bind(
                "Audio", "Mandrake Audio Clip Name", "",
                "叫声 AudioClip 资源名（留空则自动从场景中的曼德拉草获取）");
            MandrakeGainForOthers = Config.Bind(
                "Audio", "Gain For Others", 1.5f,
                new ConfigDescription("队友听到的叫声增益", new AcceptableValueRange<float>(0.1f, 5f)));
            LocalMonitorEnabled = Config.Bind(
                "Audio", "Local Monitor Enabled", true,
                "是否在本地播放叫声（关闭后自己听不到，其他人仍能听到）");
            LocalMonitorGain = Config.Bind(
                "Audio", "Local Monitor Gain", 0.4f,
                new ConfigDescription("自己本地听到的叫声音量", new AcceptableValueRange<float>(0f, 1f)));
            MenuKey = Config.Bind(
                "UI", "Menu Key", KeyCode.F12,
                "打开/关闭控制面板的按键");
            UseEnglish = Config.Bind(
                "UI", "English", false,
                "面板使用英文界面 / Use English UI");
            PanelScale = Config.Bind(
                "UI", "Panel Scale", 1f,
                new ConfigDescription(
                    "面板缩放比例",
                    new AcceptableValueRange<float>(0.5f, 2.5f)));

            L.Apply(UseEnglish.Value);

            // ---- Harmony 补丁 ----
            _harmony = new Harmony(Id);
            // Applies every Harmony-annotated class in this assembly, including the
            // CharacterVoiceHandler.Update prefix.
            _harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

            // create host MonoBehaviours
            var go = new GameObject("MandrakeKing_Host");
            // Both components share one host object, which DontDestroyOnLoad keeps across scene
            // loads.
            Core = go.AddComponent<MandrakeKingCore>();
            var host = go.AddComponent<PanelHost>();
            host.Panel = new MandrakeKingMenu();
            // Read through a delegate, so the current MenuKey value is used each time the key is
            // checked.
            host.ToggleKey = () => MenuKey.Value;
            // Panel errors are logged as warnings through this plugin's logger.
            host.LogError = s => Logger.LogWarning(s);
            UnityEngine.Object.DontDestroyOnLoad(go);

            Logger.LogInfo(
                $"[{Name}] v{Version} 已加载：{SoundKey.Value} 发出叫声，{MenuKey.Value} 打开面板");
        }

        /// <summary>
        /// Keys are built from the enum name, for example "Trigger On Injury" at index 0, so
        /// renaming a status changes its key and its saved value is no longer found.
        /// </summary>
        private ConfigEntry<bool>[] BindAutoTriggerStatuses()
        {
            var arr = new ConfigEntry<bool>[SupportedStatuses.Length];
            for (int i = 0; i < SupportedStatuses.Length; i++)
            {
                arr[i] = Config.Bind(
                    "AutoTrigger",
                    $"Trigger On {SupportedStatuses[i]}",
                    StatusDefaults[i],
                    $"自身获得\u300c{StatusNamesCn[i]} / {StatusNamesEn[i]}\u300d时是否计入自动触发");
            }
            return arr;
        }

        private void OnDestroy()
        {
            // Failures while unpatching are ignored so teardown continues.
            try { _harmony?.UnpatchAll(Id); } catch { }
        }
    }

    /// <summary>
    /// Repeats the plugin's constants under PLUGIN_* names; Log does nothing while Plugin.Log is
    /// null.
    /// </summary>
    internal static class PluginInfo
    {
        public const string PLUGIN_GUID = Plugin.Id;
        public const string PLUGIN_NAME = Plugin.Name;
        public const string PLUGIN_VERSION = Plugin.Version;

        internal static void Log(string message) => MandrakeKing.Plugin.Log?.LogInfo(message);
    }
}
