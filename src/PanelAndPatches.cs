using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Voice.Unity;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MandrakeKing;

internal sealed class PanelHost : MonoBehaviour
{
    public ModPanelBase Panel { get; set; }

    public static PanelHost Instance { get; private set; }

    public Func<KeyCode> ToggleKey { get; set; } = () => KeyCode.F2;

    public Action<string> LogError { get; set; } = delegate (string msg)
    {
        Debug.LogError("[曼德拉草之王面板] " + msg);
    };

    public static bool CapturingKey
    {
        get
        {
            if (Instance != null && Instance.Panel != null)
            {
                return Instance.Panel.IsCapturingKey;
            }

            return false;
        }
    }

    private void Awake()
    {
        // The last host to wake becomes the instance.
        Instance = this;
    }

    private void Update()
    {
        if (Panel == null)
        {
            return;
        }

        try
        {
            // A null key delegate or KeyCode.None means no hotkey, so the panel cannot be toggled
            // from here.
            if (Pressed(ToggleKey?.Invoke() ?? KeyCode.None))
            {
                Panel.Toggle();
            }
        }
        catch (Exception ex)
        {
            LogError?.Invoke("按键处理异常：" + ex.Message);
        }

        // Tick runs even when toggling threw, and its own exceptions are not caught here.
        Panel.Tick();
    }

    private static bool Pressed(KeyCode key)
    {
        if (key != KeyCode.None)
        {
            return Input.GetKeyDown(key);
        }

        return false;
    }

    private void OnGUI()
    {
        // OnGUI runs several times per frame for layout and repaint, so a failing Draw logs once
        // per event.
        try
        {
            Panel?.Draw();
        }
        catch (Exception ex)
        {
            // The full exception, with stack, is logged here. The key handler logs only the
            // message.
            LogError?.Invoke($"绘制面板异常：{ex}");
        }
    }

    private void OnDestroy()
    {
        Panel?.Close();
        // Only clear the instance if it is still this host, so a newer host stays registered.
        if (Instance == this)
        {
            Instance = null;
        }
    }
}

internal static class PanelTheme
{
    public static readonly Color ColWindow = Hex(0x15171C, 0.97f);

    public static readonly Color ColWindowEdge = Hex(0x3A4050);

    public static readonly Color ColTitleBar = Hex(0x21252E);

    public static readonly Color ColNavBg = Hex(0x1A1D24, 0.9f);

    public static readonly Color ColCard = Hex(0x1E222A, 0.92f);

    public static readonly Color ColCardEdge = Hex(0x2E333F);

    public static readonly Color ColBtn = Hex(0x272C36);

    public static readonly Color ColBtnHover = Hex(0x333A47);

    public static readonly Color ColBtnActive = Hex(0x414A5A);

    public static readonly Color ColBtnEdge = Hex(0x3D4453);

    public static readonly Color ColPrimary = Hex(0xB8862B);

    public static readonly Color ColPrimaryHover = Hex(0xD9A233);

    public static readonly Color ColDanger = Hex(0x8E3A3A);

    public static readonly Color ColDangerHover = Hex(0xAD4949);

    public static readonly Color ColSelected = Hex(0x2F3A4E);

    public static readonly Color ColSelectedEdge = Hex(0x5A7099);

    public static readonly Color ColField = Hex(0x101318);

    public static readonly Color ColFieldEdge = Hex(0x424A5B);

    public static readonly Color TxtMain = Hex(0xE8EAEF);

    public static readonly Color TxtSub = Hex(0xA7AEBB);

    public static readonly Color TxtWeak = Hex(0x79808E);

    public static readonly Color TxtAccent = Hex(0xFFC94D);

    public static readonly Color TxtOk = Hex(0x74D69A);

    public static readonly Color TxtWarn = Hex(0xF2A65A);

    public static readonly Color TxtBad = Hex(0xEB6B6B);

    private static bool _built;

    private static readonly List<Texture2D> _textures = new List<Texture2D>();

    private static Font _cachedFont;

    private static bool _fontResolved;

    private static readonly string[] FontCandidates = new string[] { "Microsoft YaHei UI", "Microsoft YaHei", "微软雅黑", "Noto Sans SC", "Source Han Sans SC", "PingFang SC", "SimHei", "黑体", "SimSun", "宋体" };

    public static GUIStyle Window { get; private set; }

    public static GUIStyle TitleBar { get; private set; }

    public static GUIStyle TitleText { get; private set; }

    public static GUIStyle TitleNote { get; private set; }

    public static GUIStyle NavBg { get; private set; }

    public static GUIStyle NavItem { get; private set; }

    public static GUIStyle NavItemOn { get; private set; }

    public static GUIStyle Card { get; private set; }

    public static GUIStyle CardTitle { get; private set; }

    public static GUIStyle Label { get; private set; }

    public static GUIStyle Sub { get; private set; }

    public static GUIStyle Hint { get; private set; }

    public static GUIStyle Value { get; private set; }

    public static GUIStyle Button { get; private set; }

    public static GUIStyle ButtonPrimary { get; private set; }

    public static GUIStyle ButtonDanger { get; private set; }

    public static GUIStyle Mini { get; private set; }

    public static GUIStyle Chip { get; private set; }

    public static GUIStyle ChipOn { get; private set; }

    public static GUIStyle Row { get; private set; }

    public static GUIStyle RowOn { get; private set; }

    public static GUIStyle Field { get; private set; }

    public static GUIStyle Toggle { get; private set; }

    public static GUIStyle Divider { get; private set; }

    public static GUIStyle Scroll { get; private set; }

    public static GUIStyle OnVideoLabel { get; private set; }

    public static GUIStyle Border { get; private set; }

    public static GUIStyle SliderTrack { get; private set; }

    public static GUIStyle SliderThumb { get; private set; }

    public static bool UseSystemFont { get; set; } = true;

    public static string FontName { get; private set; } = "(Unity 内置)";

    public static Action<string> Log { get; set; } = delegate (string msg)
    {
        PluginInfo.Log(msg);
    };

    public static void Invalidate()
    {
        _built = false;
    }

    private static Color Hex(int rgb, float a = 1f)
    {
        // Unpacks 0xRRGGBB. For example, 0x336699 gives r=0.2, g=0.4, b=0.6.
        return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, a);
    }

    public static void EnsureBuilt()
    {
        // Rebuilds after Invalidate, or when Unity has destroyed the window texture and it
        // compares equal to null. GUI.skin is read below, so this has to run inside OnGUI.
        if (_built && Window != null && Window.normal.background != null)
        {
            return;
        }

        _built = true;
        // The previous build's textures are released before the new ones are made.
        foreach (Texture2D old in _textures)
        {
            Object.Destroy(old);
        }

        _textures.Clear();
        Font font = ResolveFont();
        Window = Solid(ColWindow, ColWindowEdge, 10, 1);
        Window.padding = new RectOffset(0, 0, 0, 0);
        Window.overflow = new RectOffset(0, 0, 0, 0);
        TitleBar = Solid(ColTitleBar, ColTitleBar, 10, 0);
        TitleBar.padding = new RectOffset(12, 12, 0, 0);
        TitleText = Text(font, 14, FontStyle.Bold, TxtMain, TextAnchor.MiddleLeft);
        TitleNote = Text(font, 10, FontStyle.Normal, TxtWeak, TextAnchor.MiddleLeft);
        Label = Text(font, 13, FontStyle.Normal, TxtMain, TextAnchor.MiddleLeft, wrap: true);
        Sub = Text(font, 12, FontStyle.Normal, TxtSub, TextAnchor.MiddleLeft, wrap: true);
        Hint = Text(font, 11, FontStyle.Normal, TxtWeak, TextAnchor.UpperLeft, wrap: true);
        Value = Text(font, 13, FontStyle.Bold, TxtAccent, TextAnchor.MiddleLeft, wrap: true);
        CardTitle = Text(font, 13, FontStyle.Bold, TxtMain, TextAnchor.MiddleLeft);
        NavBg = Solid(ColNavBg, ColNavBg, 0, 0);
        NavBg.padding = new RectOffset(6, 6, 8, 8);
        // Nav background colour with zero alpha, so an unselected item shows the nav panel through
        // it until hovered.
        NavItem = Clickable(font, 13, new Color(ColNavBg.r, ColNavBg.g, ColNavBg.b, 0f), ColBtnHover, ColSelected, TxtSub, TxtMain, 6, 0);
        NavItem.alignment = TextAnchor.MiddleLeft;
        NavItem.padding = new RectOffset(10, 6, 0, 0);
        NavItem.margin = new RectOffset(0, 0, 1, 1);
        NavItemOn = Clickable(font, 13, ColSelected, ColSelected, ColSelected, TxtAccent, TxtAccent, 6, 1, ColSelectedEdge);
        NavItemOn.fontStyle = FontStyle.Bold;
        NavItemOn.alignment = TextAnchor.MiddleLeft;
        NavItemOn.padding = new RectOffset(10, 6, 0, 0);
        NavItemOn.margin = new RectOffset(0, 0, 1, 1);
        Card = Solid(ColCard, ColCardEdge, 8, 1);
        Card.padding = new RectOffset(10, 10, 8, 9);
        Card.margin = new RectOffset(0, 0, 3, 5);
        Button = Clickable(font, 12, ColBtn, ColBtnHover, ColBtnActive, TxtMain, Color.white, 6, 1, ColBtnEdge);
        ButtonPrimary = Clickable(font, 12, ColPrimary, ColPrimaryHover, ColPrimaryHover, Hex(0x1B1408), Color.white, 6, 0);
        ButtonPrimary.fontStyle = FontStyle.Bold;
        ButtonDanger = Clickable(font, 12, ColDanger, ColDangerHover, ColDangerHover, Hex(0xFFE9E9), Color.white, 6, 0);
        Mini = Clickable(font, 11, ColBtn, ColBtnHover, ColBtnActive, TxtSub, Color.white, 5, 1, ColBtnEdge);
        Mini.padding = new RectOffset(4, 4, 0, 0);
        Chip = Clickable(font, 11, ColBtn, ColBtnHover, ColBtnActive, TxtSub, Color.white, 9, 1, ColBtnEdge);
        Chip.padding = new RectOffset(6, 6, 2, 2);
        ChipOn = Clickable(font, 11, ColSelected, ColSelected, ColSelected, TxtAccent, TxtAccent, 9, 1, ColSelectedEdge);
        ChipOn.fontStyle = FontStyle.Bold;
        ChipOn.padding = new RectOffset(6, 6, 2, 2);
        Row = Clickable(font, 12, Hex(0x1B1F26, 0.55f), ColBtnHover, ColBtnActive, TxtMain, Color.white, 5, 0);
        Row.alignment = TextAnchor.MiddleLeft;
        Row.padding = new RectOffset(8, 8, 0, 0);
        Row.margin = new RectOffset(0, 0, 1, 1);
        RowOn = Clickable(font, 12, ColSelected, ColSelected, ColSelected, TxtAccent, TxtAccent, 5, 1, ColSelectedEdge);
        RowOn.fontStyle = FontStyle.Bold;
        RowOn.alignment = TextAnchor.MiddleLeft;
        RowOn.padding = new RectOffset(8, 8, 0, 0);
        RowOn.margin = new RectOffset(0, 0, 1, 1);
        Field = new GUIStyle(GUI.skin.textField);
        ApplyBg(Field, Nine(ColField, ColFieldEdge, 5, 1), 6);
        Field.normal.textColor = TxtMain;
        Field.focused.textColor = Color.white;
        Field.hover.textColor = TxtMain;
        Field.alignment = TextAnchor.MiddleLeft;
        Field.padding = new RectOffset(6, 6, 0, 0);
        Field.fontSize = 12;
        if (font != null)
        {
            Field.font = font;
        }

        Toggle = new GUIStyle(GUI.skin.toggle);
        Toggle.normal.textColor = TxtSub;
        Toggle.onNormal.textColor = TxtAccent;
        Toggle.hover.textColor = TxtMain;
        Toggle.onHover.textColor = TxtAccent;
        Toggle.fontSize = 12;
        Toggle.padding = new RectOffset(20, 0, 0, 0);
        if (font != null)
        {
            Toggle.font = font;
        }

        Divider = Solid(Hex(0x2C313C), Hex(0x2C313C), 0, 0);
        Scroll = new GUIStyle(GUI.skin.scrollView)
        {
            padding = new RectOffset(0, 4, 0, 0)
        };
        OnVideoLabel = new GUIStyle(GUI.skin.label)
        {
            fontSize = 11,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(5, 5, 0, 0),
            wordWrap = false
        };
        OnVideoLabel.normal.textColor = TxtMain;
        OnVideoLabel.normal.background = Nine(Hex(0x0B0D11, 0.78f), Hex(0x0B0D11, 0.78f), 5, 0);
        if (font != null)
        {
            OnVideoLabel.font = font;
        }

        Border = Solid(Hex(0x0B0D11, 0.95f), Hex(0x0B0D11, 0.95f), 2, 0);
        SliderTrack = new GUIStyle(GUI.skin.horizontalSlider);
        ApplyBg(SliderTrack, Nine(ColField, ColFieldEdge, 4, 1), 5);
        SliderTrack.fixedHeight = 12f;
        SliderThumb = new GUIStyle(GUI.skin.horizontalSliderThumb);
        ApplyBg(SliderThumb, Nine(ColPrimaryHover, ColPrimaryHover, 5, 0), 6);
        SliderThumb.fixedWidth = 12f;
        SliderThumb.fixedHeight = 17f;
    }

    private static GUIStyle Text(Font font, int size, FontStyle fs, Color color, TextAnchor anchor, bool wrap = false)
    {
        GUIStyle style = new GUIStyle(GUI.skin.label)
        {
            fontSize = size,
            fontStyle = fs,
            alignment = anchor,
            wordWrap = wrap,
            padding = new RectOffset(0, 0, 1, 1)
        };
        style.normal.textColor = color;
        // Hover is given the same colour so that labels do not change colour under the mouse.
        style.hover.textColor = color;
        if (font != null)
        {
            style.font = font;
        }

        return style;
    }

    private static GUIStyle Solid(Color fill, Color edge, int radius, int border)
    {
        GUIStyle style = new GUIStyle();
        // The slice equals the texture's corner size from Nine, so the curved part never
        // stretches.
        ApplyBg(style, Nine(fill, edge, radius, border), radius + border + 1);
        return style;
    }

    private static GUIStyle Clickable(Font font, int size, Color normal, Color hover, Color active, Color textNormal, Color textHover, int radius, int border, Color edge = default(Color))
    {
        GUIStyle style = new GUIStyle(GUI.skin.button)
        {
            fontSize = size,
            alignment = TextAnchor.MiddleCenter,
            wordWrap = false,
            padding = new RectOffset(6, 6, 0, 0),
            margin = new RectOffset(2, 2, 2, 2)
        };
        if (font != null)
        {
            style.font = font;
        }

        int slice = radius + border + 1;
        // With no border the edge colour is ignored, so the default transparent edge is harmless.
        Texture2D normalTex = Nine(normal, (border > 0) ? edge : normal, radius, border);
        Texture2D hoverTex = Nine(hover, (border > 0) ? edge : hover, radius, border);
        Texture2D activeTex = Nine(active, (border > 0) ? edge : active, radius, border);
        style.border = new RectOffset(slice, slice, slice, slice);
        style.normal.background = normalTex;
        style.hover.background = hoverTex;
        style.active.background = activeTex;
        // Focused looks like hover. All the "on" states use the active texture, so a selected
        // button drawn as on looks pressed.
        style.focused.background = hoverTex;
        style.onNormal.background = activeTex;
        style.onHover.background = hoverTex;
        style.onActive.background = activeTex;
        style.onFocused.background = activeTex;
        style.normal.textColor = textNormal;
        style.hover.textColor = textHover;
        style.active.textColor = textHover;
        style.focused.textColor = textHover;
        style.onNormal.textColor = textHover;
        style.onHover.textColor = textHover;
        style.onActive.textColor = textHover;
        style.onFocused.textColor = textHover;
        return style;
    }

    private static void ApplyBg(GUIStyle s, Texture2D tex, int slice)
    {
        s.border = new RectOffset(slice, slice, slice, slice);
        s.normal.background = tex;
        s.hover.background = tex;
        s.active.background = tex;
        s.focused.background = tex;
        s.onNormal.background = tex;
        s.onHover.background = tex;
        s.onActive.background = tex;
        s.onFocused.background = tex;
    }

    /// <summary>
    /// Draws a rounded rectangle as a 9-slice texture. The texture is 2*(radius+border+1)+2 pixels
    /// square, at least 4, so the corners fit in the slice margins and 2 pixels stretch in the
    /// middle. For radius 6 and border 1 it is 18x18 with outer radius 7 and inner radius 6.
    /// </summary>
    private static Texture2D Nine(Color fill, Color edge, int radius, int border)
    {
        int slice = radius + border + 1;
        int size = Mathf.Max(4, slice * 2 + 2);
        Texture2D texture = new Texture2D(size, size, TextureFormat.ARGB32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave
        };
        Color[] pixels = new Color[size * size];
        float outerRadius = Mathf.Max(0.001f, radius + border);
        float innerRadius = Mathf.Max(0f, outerRadius - border);
        for (int i = 0; i < size; i++)
        {
            for (int j = 0; j < size; j++)
            {
                float px = j + 0.5f;
                float py = i + 0.5f;
                // Distance past the corner circle's centre on each axis, which is zero along the
                // straight edges. At pixel 0 with outer radius 7 it is 7-0.5=6.5. Alpha is then 1,
                // but the inner weight is 0, so that pixel takes the edge colour. Pixel 1 gives
                // 5.5 and is fill, so a border of 1 is one pixel wide.
                float dx = Mathf.Max(0f, Mathf.Max(outerRadius - px, px - (size - outerRadius)));
                float dy = Mathf.Max(0f, Mathf.Max(outerRadius - py, py - (size - outerRadius)));
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // The +0.5 gives about one pixel of antialiasing across the curve.
                float alpha = Mathf.Clamp01(outerRadius - distance + 0.5f);
                float innerAlpha = Mathf.Clamp01(innerRadius - distance + 0.5f);
                Color color = border > 0 ? Color.Lerp(edge, fill, innerAlpha) : fill;
                color.a *= alpha;
                pixels[i * size + j] = color;
            }
        }

        texture.SetPixels(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        _textures.Add(texture);
        return texture;
    }

    private static Font ResolveFont()
    {
        // Turning this off takes effect at the next rebuild after Invalidate. A null font leaves
        // every style on the skin's default font.
        if (!UseSystemFont)
        {
            FontName = "(Unity 内置)";
            return null;
        }

        // A found font is reused. If no font was found, the OS lookup runs again on every rebuild,
        // because the cached font is still null.
        if (_fontResolved && _cachedFont != null)
        {
            FontName = _cachedFont.name;
            return _cachedFont;
        }

        _fontResolved = true;
        try
        {
            string[] installedFonts = Font.GetOSInstalledFontNames();
            // The first installed candidate wins, so the array order is the order of preference. A
            // candidate that fails to load falls through to the next one.
            foreach (string fontName in FontCandidates)
            {
                if (installedFonts != null && Array.IndexOf(installedFonts, fontName) >= 0)
                {
                    // 14 is only the base size. Each style sets its own fontSize.
                    Font font = Font.CreateDynamicFontFromOSFont(fontName, 14);
                    if (font == null)
                    {
                        continue;
                    }

                    font.hideFlags = HideFlags.HideAndDontSave;
                    _cachedFont = font;
                    FontName = fontName;
                    Log?.Invoke("面板字体已切换为系统字体：" + fontName);
                    return font;
                }
            }

            Log?.Invoke("未找到候选中文字体，沿用 Unity 内置字体。");
        }
        catch (Exception ex)
        {
            Log?.Invoke("加载系统字体失败，沿用内置字体：" + ex.Message);
        }

        FontName = "(Unity 内置)";
        return null;
    }
}

internal static class PanelWidgets
{
    public static void BeginCard(string title = null)
    {
        GUILayout.BeginVertical(PanelTheme.Card);
        if (!string.IsNullOrEmpty(title))
        {
            GUILayout.Label(title, PanelTheme.CardTitle);
            Divider();
        }
    }

    public static void EndCard()
    {
        GUILayout.EndVertical();
    }

    public static void Divider()
    {
        // A one-pixel line across the full width, followed by 4 pixels of space.
        GUI.Box(GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true)), GUIContent.none, PanelTheme.Divider);
        GUILayout.Space(4f);
    }

    public static void Info(string text)
    {
        GUILayout.Label(text, PanelTheme.Sub);
    }

    public static void Hint(string text)
    {
        GUILayout.Label(text, PanelTheme.Hint);
    }

    public static void Caption(string text, float width)
    {
        GUILayout.Label(text, PanelTheme.Sub, GUILayout.Width(width));
    }

    public static void KV(string label, string value, float labelWidth = 96f)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, PanelTheme.Sub, GUILayout.Width(labelWidth));
        GUILayout.Label(value, PanelTheme.Value);
        GUILayout.EndHorizontal();
    }

    public static void KVColored(string label, string value, Color color, float labelWidth = 96f)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, PanelTheme.Sub, GUILayout.Width(labelWidth));
        // This is a fresh copy for each call, so the shared Value style keeps its colour.
        GUIStyle style = new GUIStyle(PanelTheme.Value);
        style.normal.textColor = color;
        GUILayout.Label(value, style);
        GUILayout.EndHorizontal();
    }

    public static bool Btn(string label, float width, GUIStyle style = null, float height = 21f)
    {
        return GUILayout.Button(label, style ?? PanelTheme.Button, GUILayout.Width(width), GUILayout.Height(height));
    }

    public static bool BtnWide(string label, GUIStyle style = null, float height = 23f)
    {
        return GUILayout.Button(label, style ?? PanelTheme.Button, GUILayout.ExpandWidth(true), GUILayout.Height(height));
    }

    public static string TextBox(string value, float width)
    {
        // A null value is shown and returned as an empty string.
        return GUILayout.TextField(value ?? string.Empty, PanelTheme.Field, GUILayout.Width(width), GUILayout.Height(20f));
    }

    public static bool ToggleRow(bool value, string label, string hint = null)
    {
        // The leading spaces add a gap between the checkbox and the text, on top of the style's
        // 20-pixel left padding.
        bool result = GUILayout.Toggle(value, "  " + label, PanelTheme.Toggle);
        if (!string.IsNullOrEmpty(hint))
        {
            Hint(hint);
        }

        return result;
    }

    public static float SliderRow(string label, float value, float min, float max, string format = "0.##", float labelWidth = 108f, float valueWidth = 52f)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, PanelTheme.Sub, GUILayout.Width(labelWidth));
        float result = GUILayout.HorizontalSlider(value, min, max, PanelTheme.SliderTrack, PanelTheme.SliderThumb, GUILayout.Height(18f));
        // The value is formatted with the invariant culture, so the decimal mark is always '.'.
        GUILayout.Label(Fmt(result, format), PanelTheme.Value, GUILayout.Width(valueWidth));
        GUILayout.EndHorizontal();
        return result;
    }

    public static float NumberRow(string label, float value, float step, float min, float max, string format = "0", float labelWidth = 108f, float valueWidth = 56f)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, PanelTheme.Sub, GUILayout.Width(labelWidth));
        if (GUILayout.Button("－", PanelTheme.Mini, GUILayout.Width(26f), GUILayout.Height(18f)))
        {
            // Each press rounds to a whole number and then clamps. For example, 7 with step 5 and
            // max 10 gives 10. A step below 0.5 leaves a whole value where it is. The incoming
            // value is not clamped unless a button is pressed.
            value = Mathf.Clamp(Mathf.Round(value - step), min, max);
        }

        GUILayout.Label(Fmt(value, format), PanelTheme.Value, GUILayout.Width(valueWidth));
        if (GUILayout.Button("＋", PanelTheme.Mini, GUILayout.Width(26f), GUILayout.Height(18f)))
        {
            value = Mathf.Clamp(Mathf.Round(value + step), min, max);
        }

        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        return value;
    }

    public static int ChipRow(string[] labels, int selected, float width = 62f)
    {
        // Returns -1 when no chip was clicked during this event, not the current selection, so the
        // caller keeps its own state. A selected index outside the labels highlights nothing.
        int result = -1;
        GUILayout.BeginHorizontal();
        for (int i = 0; i < labels.Length; i++)
        {
            bool isSelected = selected == i;
            if (GUILayout.Button(labels[i], isSelected ? PanelTheme.ChipOn : PanelTheme.Chip, GUILayout.Width(width), GUILayout.Height(20f)))
            {
                result = i;
            }
        }

        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        return result;
    }

    public static string Fmt(float value, string format)
    {
        return value.ToString(format, CultureInfo.InvariantCulture);
    }
}

[HarmonyPatch(typeof(CharacterAfflictions), "AddStatus", new Type[] { typeof(CharacterAfflictions.STATUSTYPE), typeof(float), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
internal static class Patch_AddStatus
{
    // Returning false skips the original AddStatus. Zero or negative amounts, which lower a
    // status, and changes on other players' characters always go through untouched.
    private static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float amount)
    {
        try
        {
            if (amount <= 0f)
            {
                return true;
            }

            if (__instance.character == null || !__instance.character.IsLocal)
            {
                return true;
            }

            // A Drowsy gain is dropped while immunity is on and any Mandrake or our own voice is
            // screaming. Since it returns here, a blocked gain never sets off the damage reaction.
            if (statusType == CharacterAfflictions.STATUSTYPE.Drowsy && Plugin.ImmunityEnabled.Value && (Patch_MandrakeScreaming.MandrakeImmunityActive || VoiceInjector.IsScreaming))
            {
                return false;
            }

            if (Plugin.IsAutoTriggerStatus(statusType))
            {
                // Status amounts are scaled by 100 before being passed on, so 0.05 becomes 5.
                Plugin.Core?.OnDamageTaken(amount * 100f);
            }
        }
        catch (Exception ex)
        {
            // After an exception the original still runs.
            Plugin.Log.LogWarning("[状态检测] 异常: " + ex.Message);
        }

        return true;
    }
}

[HarmonyPatch(typeof(Mandrake), "screaming", MethodType.Setter)]
internal static class Patch_MandrakeScreaming
{
    internal static volatile bool MandrakeImmunityActive;

    /// <summary>
    /// This runs before the setter, so the flag follows every assignment on any Mandrake. One flag
    /// is shared by all instances, and the last setter wins.
    /// </summary>
    private static void Prefix(bool value)
    {
        MandrakeImmunityActive = value;
    }
}

[HarmonyPatch(typeof(CharacterVoiceHandler), "PushToTalk")]
internal static class Patch_PushToTalk
{
    internal static volatile int ForcedCount;

    private static FieldInfo _recorderField;

    /// <summary>
    /// While our scream plays, the local character's transmission is forced on. The original is
    /// skipped so its push-to-talk handling cannot switch it off during the scream.
    /// </summary>
    private static bool Prefix(CharacterVoiceHandler __instance)
    {
        if (!VoiceInjector.IsScreaming)
        {
            return true;
        }

        Character character = __instance.GetComponentInParent<Character>();
        if (character == null || !character.IsLocal)
        {
            return true;
        }

        __instance.transmitting = true;
        // The lookup result is cached. If the field does not exist it stays null, the lookup runs
        // again on the next call, and only the transmitting flag is set.
        if (_recorderField == null)
        {
            _recorderField = typeof(CharacterVoiceHandler).GetField("m_Recorder", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        Recorder recorder = _recorderField?.GetValue(__instance) as Recorder;
        if (recorder != null)
        {
            recorder.TransmitEnabled = true;
        }

        ForcedCount++;
        return false;
    }
}
