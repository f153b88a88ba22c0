/*
 * A five-tab settings window built on ModPanelBase that edits Plugin config entries for the
 * scream, the saint mode, auto-triggering, immunity and audio. Each tab draws a widget from the
 * stored value and writes back only when the returned value differs (Mathf.Approximately for
 * floats), so frames where nothing is touched leave the config entries unassigned. DrawTab maps
 * the base class's selected tab index to a draw method. The title bar gets a language button left
 * of the close button. The status strip summarises master-client state, prank mode and immunity
 * above every tab.
 */
using UnityEngine;

namespace MandrakeKing
{
    internal sealed class MandrakeKingMenu : ModPanelBase
    {
        /// <summary>
        /// Overrides the base default id. GUI.Window tells windows apart by this id, so it has to
        /// differ from other windows drawn in the same frame.
        /// </summary>
        protected override int WindowId { get { return 73110; } }
        protected override string Title { get { return L.T("曼德拉草之王", "Mandrake King"); } }
        protected override string TitleNote { get { return "v" + Plugin.Version; } }
        protected override float NavWidth { get { return 112f; } }
        protected override float DefaultWidth { get { return 720f; } }
        protected override float DefaultHeight { get { return 580f; } }

        protected override string[] TabLabels
        {
            // Array positions are the tab indices that DrawNav stores and DrawTab switches on, so
            // the order here must match the case numbers below.
            get { return new string[] { L.T("叫声", "Scream"), L.T("药圣曼德拉", "Saint"), L.T("自动触发", "Auto"), L.T("免疫", "Immune"), L.T("音频", "Audio") }; }
        }

        /// <summary>
        /// The base class calls LoadScale once, on the first Draw, and clamps the result to
        /// 0.6–2.5. It calls SaveScale on every zoom button click, so the zoom persists through
        /// Plugin.PanelScale.
        /// </summary>
        protected override float LoadScale() { return Plugin.PanelScale.Value; }
        protected override void SaveScale(float value) { Plugin.PanelScale.Value = value; }

        protected override void DrawTab(int index)
        {
            switch (index)
            {
                case 0: DrawScreamTab(); break;
                case 1: DrawSaintTab(); break;
                case 2: DrawAutoTab(); break;
                case 3: DrawImmunityTab(); break;
                // Index 4 (Audio) is reached through default, as is any index beyond it.
                default: DrawAudioTab(); break;
            }
        }

        protected override float DrawTitleBarExtras(float x)
        {
            // The incoming x is the close button's left edge. Stepping back 58 fits a 52-wide
            // button with a 6-unit gap: at width 720 the close button starts at 686, so this one
            // starts at 628.
            x -= 58f;
            if (GUI.Button(new Rect(x, 6f, 52f, 20f), L.English ? "中文" : "EN", PanelTheme.Button))
            {
                // The new value is derived from L.English, stored in Plugin.UseEnglish, and then
                // passed to L.Apply.
                bool next = !L.English;
                Plugin.UseEnglish.Value = next;
                L.Apply(next);
            }
            return x;
        }

        protected override void DrawStatusStrip()
        {
            GUILayout.BeginHorizontal();
            // A chip gets the ok colour when its flag is true. The mode chip passes true
            // unconditionally, and any PrankMode other than 2 reads as "Sound only".
            Chip(L.T("房主 ", "Master ") + (Photon.Pun.PhotonNetwork.IsMasterClient ? L.T("是", "Yes") : L.T("否", "No")), Photon.Pun.PhotonNetwork.IsMasterClient);
            Chip(L.T("模式 ", "Mode ") + (Plugin.PrankMode.Value == 2 ? L.T("药圣曼德拉", "Saint Mandrake") : L.T("仅音效", "Sound only")), true);
            Chip(L.T("免疫 ", "Immune ") + (Plugin.ImmunityEnabled.Value ? L.T("开", "On") : L.T("关", "Off")), Plugin.ImmunityEnabled.Value);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        protected override void DrawNavFooter()
        {
            GUILayout.Label(L.T("默认按键 ", "Key ") + Plugin.MenuKey.Value, PanelTheme.Hint);
        }

        protected override void DrawFooterHint()
        {
            GUILayout.Label(L.T("拖动标题栏移动，右下角拖拽改大小。", "Drag the title bar to move, bottom-right corner to resize."), PanelTheme.Hint);
        }

        private void DrawScreamTab()
        {
            PanelWidgets.BeginCard(L.T("触发", "Trigger"));
            // The token is the Plugin.SoundKey object itself. The base class compares tokens by
            // reference to decide which row shows the waiting prompt, so every key row needs its
            // own token.
            KeyBindRow(
                L.T("叫声按键", "Scream key"),
                Plugin.SoundKey.Value,
                delegate(KeyCode v) { Plugin.SoundKey.Value = v; },
                Plugin.SoundKey,
                L.T("点击右侧按钮后按下想要的键。", "Click the button then press the key you want."));

            // Range 0.1–30 s. The approximate comparison keeps slider float noise from rewriting
            // the config every frame.
            float duration = PanelWidgets.SliderRow(L.T("持续时间（秒）", "Duration (s)"), Plugin.ScreamDuration.Value, 0.1f, 30f, "0.0");
            if (!Mathf.Approximately(duration, Plugin.ScreamDuration.Value))
            {
                Plugin.ScreamDuration.Value = duration;
            }

            GUILayout.Space(4f);
            if (PanelWidgets.BtnWide(L.T("立即发出叫声", "Trigger scream now"), PanelTheme.ButtonPrimary, 23f))
            {
                // If Plugin.Core is null, no scream is triggered, but the notification below still
                // appears.
                Plugin.Core?.TriggerMandrakeScream(Plugin.ScreamDuration.Value);
                Notify(L.T("已发出叫声。", "Scream triggered."), 2.5f);
            }
            PanelWidgets.EndCard();

            PanelWidgets.BeginCard(L.T("恶作剧模式", "Prank mode"));
            // PrankMode is stored 1-based (1 = sound only, 2 = saint) while chips are 0-based. So
            // 1 is subtracted to highlight the current chip and added back on click. A negative
            // return means no chip was clicked this frame.
            int clicked = PanelWidgets.ChipRow(
                new string[] { L.T("仅音效", "Sound only"), L.T("药圣曼德拉", "Saint Mandrake") },
                Plugin.PrankMode.Value - 1);
            if (clicked >= 0)
            {
                Plugin.PrankMode.Value = clicked + 1;
            }
            // Reads the stored value after the possible write above, so the description switches
            // in the same frame as the click.
            if (Plugin.PrankMode.Value == 2)
            {
                PanelWidgets.Info(L.T("对半径内的队友施加昏睡，同时移除其等量的其它负面状态。", "Puts nearby teammates to sleep and removes an equal amount of their other negative statuses."));
            }
            else
            {
                PanelWidgets.Info(L.T("只播放叫声，不产生任何状态效果。", "Plays the scream only, without any status effect."));
            }
            PanelWidgets.EndCard();

            PanelWidgets.BeginCard(L.T("说明", "Notes"));
            PanelWidgets.Hint(L.T(
                "叫声会混入语音通道广播，因此房间里没装这个 Mod 的玩家同样能听到。",
                "The scream is broadcast through the voice channel, so players without this mod can hear it too."));
            PanelWidgets.Hint(L.T(
                "本地监听关闭后，自己听不到，其他人仍然能听到。",
                "With local monitor off you cannot hear it yourself, but others still can."));
            PanelWidgets.EndCard();
        }

        private void DrawSaintTab()
        {
            PanelWidgets.BeginCard(L.T("效果范围", "Effect"));
            // Radius slider spans 5–50 m.
            float radius = PanelWidgets.SliderRow(L.T("作用半径（米）", "Radius (m)"), Plugin.SleepRadiusMeters.Value, 5f, 50f, "0");
            if (!Mathf.Approximately(radius, Plugin.SleepRadiusMeters.Value))
            {
                Plugin.SleepRadiusMeters.Value = radius;
            }

            // Rate spans 0.5–100 per second, on the scale where 100 fills the bar.
            float rate = PanelWidgets.SliderRow(L.T("每秒昏睡量", "Sleep per second"), Plugin.SleepRatePerSecond.Value, 0.5f, 100f, "0.#");
            if (!Mathf.Approximately(rate, Plugin.SleepRatePerSecond.Value))
            {
                Plugin.SleepRatePerSecond.Value = rate;
            }

            // Tick interval spans 0.05–2 s.
            float tick = PanelWidgets.SliderRow(L.T("施加间隔（秒）", "Tick interval (s)"), Plugin.SleepTickIntervalSeconds.Value, 0.05f, 2f, "0.00");
            if (!Mathf.Approximately(tick, Plugin.SleepTickIntervalSeconds.Value))
            {
                Plugin.SleepTickIntervalSeconds.Value = tick;
            }
            PanelWidgets.EndCard();

            PanelWidgets.BeginCard(L.T("数值口径", "Scale"));
            PanelWidgets.KV(L.T("满条", "Full bar"), "100");
            PanelWidgets.KV(L.T("每秒", "Per second"), PanelWidgets.Fmt(Plugin.SleepRatePerSecond.Value, "0.#"));
            // Fill time is 100 divided by the rate: a rate of 20 shows 5.0 s. Mathf.Max floors the
            // divisor at the slider minimum of 0.5, so a smaller or zero stored value shows 200.0
            // s instead of dividing by zero.
            PanelWidgets.KV(L.T("约需", "Takes about"), PanelWidgets.Fmt(100f / Mathf.Max(0.5f, Plugin.SleepRatePerSecond.Value), "0.0") + L.T(" 秒睡满", " s to fill"));
            PanelWidgets.EndCard();

            PanelWidgets.BeginCard(L.T("联机", "Online"));
            // Re-checked every frame, so the line changes as soon as master-client status changes.
            if (Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                PanelWidgets.KVColored(L.T("房主", "Master client"), L.T("可以影响队友", "Can affect teammates"), PanelTheme.TxtOk);
            }
            else
            {
                PanelWidgets.KVColored(L.T("房主", "Master client"), L.T("只有视觉效果", "Local only"), PanelTheme.TxtWarn);
                PanelWidgets.Hint(L.T(
                    "游戏的状态同步 RPC 只接受房主发来的数据，因此不是房主时无法真正改变队友的状态。",
                    "The game only accepts status updates from the master client, so teammates' statuses cannot be changed unless you are the master client."));
            }
            PanelWidgets.EndCard();
        }

        private void DrawAutoTab()
        {
            PanelWidgets.BeginCard(L.T("触发条件", "Condition"));
            bool enabled = PanelWidgets.ToggleRow(
                Plugin.AutoTriggerEnabled.Value,
                L.T("受到所选状态影响时自动发出叫声", "Scream automatically when the selected statuses are gained"));
            if (enabled != Plugin.AutoTriggerEnabled.Value) Plugin.AutoTriggerEnabled.Value = enabled;

            // Threshold is in bar units, where 100 equals one full bar, and spans 1–100.
            float threshold = PanelWidgets.SliderRow(L.T("触发阈值", "Threshold"), Plugin.AutoTriggerDamageThreshold.Value, 1f, 100f, "0");
            if (!Mathf.Approximately(threshold, Plugin.AutoTriggerDamageThreshold.Value)) Plugin.AutoTriggerDamageThreshold.Value = threshold;

            // Window spans 0.5–10 s and cooldown spans 1–30 s. Both are written back only on a
            // real change.
            float window = PanelWidgets.SliderRow(L.T("统计窗口（秒）", "Window (s)"), Plugin.AutoTriggerTimeWindowSeconds.Value, 0.5f, 10f, "0.#");
            if (!Mathf.Approximately(window, Plugin.AutoTriggerTimeWindowSeconds.Value)) Plugin.AutoTriggerTimeWindowSeconds.Value = window;

            float cooldown = PanelWidgets.SliderRow(L.T("冷却时间（秒）", "Cooldown (s)"), Plugin.AutoTriggerCooldownSeconds.Value, 1f, 30f, "0.#");
            if (!Mathf.Approximately(cooldown, Plugin.AutoTriggerCooldownSeconds.Value)) Plugin.AutoTriggerCooldownSeconds.Value = cooldown;
            PanelWidgets.EndCard();

            PanelWidgets.BeginCard(L.T("计入的状态", "Counted statuses"));
            PanelWidgets.Hint(L.T("100 = 一整个状态条。", "100 equals one full bar."));
            GUILayout.Space(2f);
            DrawStatusGrid();
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            if (PanelWidgets.Btn(L.T("全选", "All"), 60f, null, 21f)) SetAllStatuses(true);
            if (PanelWidgets.Btn(L.T("全不选", "None"), 70f, null, 21f)) SetAllStatuses(false);
            if (PanelWidgets.Btn(L.T("还原默认", "Defaults"), 84f, null, 21f)) ResetStatuses();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            PanelWidgets.EndCard();
        }

        /// <summary>
        /// Lays out Plugin.StatusCount toggles three per row. The inner loop's second condition
        /// ends a short last row: with 8 statuses, rows start at 0, 3 and 6, and the last row holds
        /// indices 6 and 7. Names and AutoTriggerStatusEnabled share the same index, and each
        /// toggle is 158 wide.
        /// </summary>
        private void DrawStatusGrid()
        {
            int count = Plugin.StatusCount;
            for (int idx = 0; idx < count; idx += 3)
            {
                GUILayout.BeginHorizontal();
                for (int col = 0; col < 3 && idx + col < count; col++)
                {
                    int index = idx + col;
                    string label = L.T(Plugin.GetStatusNameCn(index), Plugin.GetStatusNameEn(index));
                    bool value = Plugin.AutoTriggerStatusEnabled[index].Value;
                    bool result = GUILayout.Toggle(value, " " + label, PanelTheme.Toggle, GUILayout.Width(158f));
                    if (result != value)
                    {
                        Plugin.AutoTriggerStatusEnabled[index].Value = result;
                    }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Writes every entry from 0 to StatusCount−1, whether or not it already holds the value.
        /// </summary>
        private static void SetAllStatuses(bool value)
        {
            int count = Plugin.StatusCount;
            for (int i = 0; i < count; i++)
            {
                Plugin.AutoTriggerStatusEnabled[i].Value = value;
            }
        }

        /// <summary>
        /// Statuses switched on by the Defaults button.
        /// </summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] DefaultStatuses =
        {
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Spores
        };

        /// <summary>
        /// Clears everything first, so afterwards only the defaults are on. A default whose
        /// IndexOfStatus is negative is skipped rather than indexing out of range.
        /// </summary>
        private static void ResetStatuses()
        {
            SetAllStatuses(false);
            foreach (CharacterAfflictions.STATUSTYPE status in DefaultStatuses)
            {
                int index = Plugin.IndexOfStatus(status);
                if (index >= 0)
                {
                    Plugin.AutoTriggerStatusEnabled[index].Value = true;
                }
            }
        }

        private void DrawImmunityTab()
        {
            PanelWidgets.BeginCard(L.T("曼德拉草昏睡免疫", "Mandrake drowsiness immunity"));
            bool enabled = PanelWidgets.ToggleRow(
                Plugin.ImmunityEnabled.Value,
                L.T("免疫曼德拉草造成的昏睡", "Immune to drowsiness caused by the mandrake"));
            // Written only on change; the current-state card below reads the same entry, so it
            // updates in the same frame.
            if (enabled != Plugin.ImmunityEnabled.Value)
            {
                Plugin.ImmunityEnabled.Value = enabled;
            }
            PanelWidgets.Hint(L.T(
                "对游戏内曼德拉草的叫声，以及本 Mod 通过语音通道广播的叫声都有效。",
                "Works for both the in-game mandrake scream and screams broadcast by this mod."));
            PanelWidgets.EndCard();

            PanelWidgets.BeginCard(L.T("当前状态", "Current"));
            PanelWidgets.KVColored(L.T("免疫", "Immunity"), Plugin.ImmunityEnabled.Value ? L.T("已开启", "Enabled") : L.T("已关闭", "Disabled"),
                Plugin.ImmunityEnabled.Value ? PanelTheme.TxtOk : PanelTheme.TxtWeak);
            PanelWidgets.EndCard();
        }

        private void DrawAudioTab()
        {
            PanelWidgets.BeginCard(L.T("广播", "Broadcast"));
            // Gain for others spans 0.1–5.
            float remoteGain = PanelWidgets.SliderRow(L.T("队友听到的增益", "Gain for others"), Plugin.MandrakeGainForOthers.Value, 0.1f, 5f, "0.00");
            if (!Mathf.Approximately(remoteGain, Plugin.MandrakeGainForOthers.Value))
            {
                Plugin.MandrakeGainForOthers.Value = remoteGain;
            }
            PanelWidgets.EndCard();

            PanelWidgets.BeginCard(L.T("本地监听", "Local monitor"));
            bool localEnabled = PanelWidgets.ToggleRow(Plugin.LocalMonitorEnabled.Value, L.T("在本地播放叫声", "Play the scream locally"));
            if (localEnabled != Plugin.LocalMonitorEnabled.Value)
            {
                Plugin.LocalMonitorEnabled.Value = localEnabled;
            }
            // Local volume spans 0–1 and is editable even while the local monitor toggle is off.
            float localGain = PanelWidgets.SliderRow(L.T("本机音量", "Local volume"), Plugin.LocalMonitorGain.Value, 0f, 1f, "0.00");
            if (!Mathf.Approximately(localGain, Plugin.LocalMonitorGain.Value))
            {
                Plugin.LocalMonitorGain.Value = localGain;
            }
            PanelWidgets.Hint(L.T("声源留空时自动使用游戏内的曼德拉草叫声。", "Leave the clip name empty to use the in-game mandrake scream."));
            // Any edit, including clearing the box to empty, is written straight back to
            // MandrakeAudioClipName.
            string clip = PanelWidgets.TextBox(Plugin.MandrakeAudioClipName.Value, 240f);
            if (clip != Plugin.MandrakeAudioClipName.Value)
            {
                Plugin.MandrakeAudioClipName.Value = clip;
            }
            PanelWidgets.EndCard();

            PanelWidgets.BeginCard(L.T("状态", "Status"));
            // Shows "-" when Plugin.Core is null or GetAudioStatus returns null.
            PanelWidgets.KV(L.T("音频", "Audio"), Plugin.Core?.GetAudioStatus() ?? "-");
            PanelWidgets.EndCard();
        }

        /// <summary>
        /// Copies the shared Chip style before changing colour and font size, so PanelTheme.Chip
        /// itself is left untouched. Colour is TxtOk when ok is true and TxtWeak otherwise.
        /// </summary>
        private static void Chip(string label, bool ok)
        {
            GUIStyle s = new GUIStyle(PanelTheme.Chip);
            s.normal.textColor = ok ? PanelTheme.TxtOk : PanelTheme.TxtWeak;
            s.fontSize = 12;
            GUILayout.Label(label, s, GUILayout.Height(18f));
            GUILayout.Space(4f);
        }
    }
}
