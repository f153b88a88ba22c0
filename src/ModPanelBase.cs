/*
 * Provides a draggable, resizable, zoomable IMGUI window with a left tab list, a status strip, a
 * scrolling tab area and a footer holding zoom controls and a timed toast. Toggle, Close and Tick
 * drive visibility and keep the cursor shown while the window is open, restoring its earlier
 * visibility on close. Draw calls GUI.Window, so it has to run from OnGUI each frame. It loads the
 * scale lazily, applies a scale matrix, clamps the rectangle and hands DrawWindowInternal to
 * GUI.Window. KeyBindRow arms key capture by storing a setter and token, and the next KeyDown seen
 * by Draw either binds that key or cancels on Escape.
 */
using UnityEngine;

namespace MandrakeKing
{
    // Shared shell for the panels in this mod: title bar, tabs, zoom, resize, capture helpers.
    internal abstract class ModPanelBase
    {
        /// <summary>
        /// Shared by the title box, the drag strip and the space reserved above the content.
        /// </summary>
        protected const float TitleBarHeight = 32f;
        private const float MinScale = 0.6f;
        private const float MaxScale = 2.5f;
        protected const float ScaleStep = 0.1f;

        private bool _visible;
        private int _tab;
        /// <summary>
        /// Stored in unscaled GUI units; screen pixels equal these values times _scale.
        /// </summary>
        private Rect _rect;
        private float _scale = 1f;
        /// <summary>
        /// Set on the first Draw so LoadScale runs once. Until then WindowRectPixels treats the
        /// scale as 1.
        /// </summary>
        private bool _scaleLoaded;
        private bool _resizing;
        private Vector2 _scroll;
        private string _toast;
        private float _toastUntil;
        private bool _savedCursorVisible;
        private bool _cursorForced;
        private System.Action<KeyCode> _captureSetter;
        /// <summary>
        /// Non-null only while a key row is waiting for a key; it identifies that row by reference.
        /// </summary>
        private object _captureToken;

        protected ModPanelBase()
        {
            // Virtual calls here reach subclass overrides, so MandrakeKingMenu starts at (28, 28)
            // with size 720×580.
            _rect = new Rect(28f, 28f, DefaultWidth, DefaultHeight);
        }

        public bool Visible { get { return _visible; } }
        protected int CurrentTab { get { return _tab; } }
        public bool IsCapturingKey { get { return _captureToken != null; } }

        /// <summary>
        /// Converts to screen pixels: at scale 1.5, (28, 28, 720, 580) becomes (42, 42, 1080, 870).
        /// </summary>
        public Rect WindowRectPixels()
        {
            float scale = _scaleLoaded ? _scale : 1f;
            return new Rect(_rect.x * scale, _rect.y * scale, _rect.width * scale, _rect.height * scale);
        }

        public void Toggle()
        {
            _visible = !_visible;
            if (_visible)
            {
                OnOpen();
            }
            else
            {
                // Closing drops any pending key capture, so a key pressed after reopening is not
                // bound by a stale row.
                CancelCapture();
            }
            UpdateCursor();
        }

        public void Close()
        {
            _visible = false;
            CancelCapture();
            UpdateCursor();
        }

        public void Tick()
        {
            // Each call re-shows the cursor if something else hid it while the panel is open.
            UpdateCursor();
        }

        protected void Notify(string text, float seconds = 2.5f)
        {
            _toast = text;
            // Uses unscaled time so the toast still expires when Time.timeScale is 0.
            _toastUntil = Time.unscaledTime + seconds;
        }

        private void UpdateCursor()
        {
            if (_visible)
            {
                // Saves the prior visibility only on the first open pass. Later calls would
                // otherwise save the forced true and lose the original state.
                if (!_cursorForced)
                {
                    _savedCursorVisible = Cursor.visible;
                    _cursorForced = true;
                }
                if (!Cursor.visible)
                {
                    Cursor.visible = true;
                }
            }
            else if (_cursorForced)
            {
                _cursorForced = false;
                Cursor.visible = _savedCursorVisible;
            }
        }

        public void Draw()
        {
            if (!_visible)
            {
                return;
            }
            if (!_scaleLoaded)
            {
                _scaleLoaded = true;
                _scale = Mathf.Clamp(LoadScale(), MinScale, MaxScale);
            }

            PanelTheme.EnsureBuilt();
            // Runs before the window draws so a captured KeyDown is marked used before any window
            // control sees it.
            HandleKeyCapture();

            Matrix4x4 saved = GUI.matrix;
            // Scales all later GUI drawing, so sizes and positions inside the window stay in
            // unscaled units.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(_scale, _scale, 1f));

            _rect.width = Mathf.Clamp(_rect.width, MinWidth, MaxWidth);
            _rect.height = Mathf.Clamp(_rect.height, MinHeight, MaxHeight);

            // Visible area in unscaled units: a 1920-pixel screen at scale 1.5 gives 1280. The
            // clamps keep at least 120 units of width on screen and keep the title bar within
            // reach vertically.
            float vw = Screen.width / _scale;
            float vh = Screen.height / _scale;
            _rect.x = Mathf.Clamp(_rect.x, -_rect.width + 120f, Mathf.Max(0f, vw - 120f));
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, vh - 40f));

            // GUI.Window returns the rectangle after GUI.DragWindow has moved it.
            _rect = GUI.Window(WindowId, _rect, DrawWindowInternal, GUIContent.none, PanelTheme.Window);
            GUI.matrix = saved;
        }

        protected virtual int WindowId { get { return 61851; } }

        private void DrawWindowInternal(int id)
        {
            DrawTitleBar();
            GUILayout.Space(TitleBarHeight + 6f);

            GUILayout.BeginHorizontal();
            DrawNav();

            GUILayout.BeginVertical();
            GUILayout.Space(2f);
            DrawStatusStrip();
            // GUIStyle.none as the horizontal scrollbar leaves only a vertical bar.
            _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, PanelTheme.Scroll, GUILayout.ExpandHeight(true));
            DrawTab(_tab);
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.Space(8f);
            GUILayout.EndHorizontal();

            DrawFooter();
            DrawResizeHandle();
            // Dragging stops 120 units short of the right edge so the close button (at width−34)
            // and the title bar extras still receive clicks.
            GUI.DragWindow(new Rect(0f, 0f, _rect.width - 120f, TitleBarHeight));
        }

        protected abstract string Title { get; }
        protected virtual string TitleNote { get { return null; } }

        protected virtual float DrawTitleBarExtras(float x) { return x; }

        private void DrawTitleBar()
        {
            GUI.Box(new Rect(0f, 0f, _rect.width, TitleBarHeight), GUIContent.none, PanelTheme.TitleBar);
            Vector2 titleSize = PanelTheme.TitleText.CalcSize(new GUIContent(Title));
            GUI.Label(new Rect(12f, 0f, titleSize.x + 6f, TitleBarHeight), Title, PanelTheme.TitleText);
            if (!string.IsNullOrEmpty(TitleNote))
            {
                GUI.Label(new Rect(12f + titleSize.x + 8f, 0f, 320f, TitleBarHeight), TitleNote, PanelTheme.TitleNote);
            }

            // The close button's left edge, passed to DrawTitleBarExtras so subclass buttons can
            // sit to its left.
            float x = _rect.width - 8f - 26f;
            if (GUI.Button(new Rect(x, 6f, 26f, 20f), "×", PanelTheme.Button))
            {
                Close();
            }
            DrawTitleBarExtras(x);
        }

        protected abstract string[] TabLabels { get; }

        protected virtual float NavWidth { get { return 104f; } }
        protected virtual float DefaultWidth { get { return 700f; } }
        protected virtual float DefaultHeight { get { return 560f; } }
        protected virtual float MinWidth { get { return 560f; } }
        protected virtual float MaxWidth { get { return 1100f; } }
        protected virtual float MinHeight { get { return 320f; } }
        protected virtual float MaxHeight { get { return 1000f; } }

        private void DrawNav()
        {
            GUILayout.BeginVertical(PanelTheme.NavBg, GUILayout.Width(NavWidth), GUILayout.ExpandHeight(true));
            string[] labels = TabLabels;
            for (int i = 0; i < labels.Length; i++)
            {
                bool selected = _tab == i;
                // The && !selected check makes clicking the current tab a no-op, so OnTabChanged
                // fires only on a real switch.
                if (GUILayout.Button(labels[i], selected ? PanelTheme.NavItemOn : PanelTheme.NavItem, GUILayout.Height(26f)) && !selected)
                {
                    _tab = i;
                    OnTabChanged(i);
                }
            }
            GUILayout.FlexibleSpace();
            DrawNavFooter();
            GUILayout.EndVertical();
        }

        protected virtual void DrawNavFooter() { }

        private void DrawFooter()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(8f);
            GUILayout.Label(L.T("缩放", "Zoom"), PanelTheme.Hint, GUILayout.Width(30f));
            if (GUILayout.Button("－", PanelTheme.Mini, GUILayout.Width(24f), GUILayout.Height(18f)))
            {
                SetScale(_scale - ScaleStep);
            }
            GUILayout.Label(PanelWidgets.Fmt(_scale, "0.0") + "x", PanelTheme.Sub, GUILayout.Width(32f));
            if (GUILayout.Button("＋", PanelTheme.Mini, GUILayout.Width(24f), GUILayout.Height(18f)))
            {
                SetScale(_scale + ScaleStep);
            }
            if (GUILayout.Button(L.T("重置", "Reset"), PanelTheme.Mini, GUILayout.Width(38f), GUILayout.Height(18f)))
            {
                SetScale(1f);
            }

            GUILayout.Space(10f);
            // The toast replaces the footer hint until _toastUntil passes.
            if (!string.IsNullOrEmpty(_toast) && Time.unscaledTime < _toastUntil)
            {
                GUIStyle s = new GUIStyle(PanelTheme.Sub);
                s.normal.textColor = PanelTheme.TxtOk;
                GUILayout.Label(_toast, s);
            }
            else
            {
                DrawFooterHint();
            }
            GUILayout.FlexibleSpace();
            GUILayout.Space(18f);
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
        }

        protected virtual void DrawFooterHint() { }

        private void DrawResizeHandle()
        {
            // In window-local coordinates, at the bottom-right corner.
            Rect handle = new Rect(_rect.width - 16f, _rect.height - 16f, 14f, 14f);
            GUI.Label(handle, "◢", PanelTheme.Hint);

            Event e = Event.current;
            if (e == null)
            {
                return;
            }
            if (e.type == EventType.MouseDown && handle.Contains(e.mousePosition))
            {
                _resizing = true;
                e.Use();
            }
            else if (_resizing && e.type == EventType.MouseDrag)
            {
                // Mouse position is window-local, so width tracks the cursor plus 8: a cursor at
                // x=700 gives width 708, clamped to the min/max range.
                _rect.width = Mathf.Clamp(e.mousePosition.x + 8f, MinWidth, MaxWidth);
                _rect.height = Mathf.Clamp(e.mousePosition.y + 8f, MinHeight, MaxHeight);
                e.Use();
            }
            else if (_resizing && e.type == EventType.MouseUp)
            {
                _resizing = false;
                e.Use();
            }
        }

        protected void SetScale(float value)
        {
            // Rounding to two decimals stops repeated ±0.1 steps from drifting. Below-minimum
            // steps clamp: 0.6 − 0.1 becomes 0.6.
            _scale = Mathf.Clamp(Mathf.Round(value * 100f) / 100f, MinScale, MaxScale);
            SaveScale(_scale);
        }

        protected float Scale { get { return _scale; } }

        protected virtual float LoadScale() { return 1f; }
        protected virtual void SaveScale(float value) { }

        protected void KeyBindRow(string label, KeyCode current, System.Action<KeyCode> setter, object token, string hint = null)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, PanelTheme.Sub, GUILayout.Width(118f));
            // Reference comparison, so only the row whose token armed capture shows the prompt.
            bool capturing = _captureToken != null && _captureToken == token;
            string text = capturing ? L.T("请按下任意键…", "Press any key...") : current == KeyCode.None ? L.T("未绑定", "Not bound") : current.ToString();
            if (GUILayout.Button(text, capturing ? PanelTheme.ChipOn : PanelTheme.Button, GUILayout.Width(140f), GUILayout.Height(21f)))
            {
                if (capturing)
                {
                    CancelCapture();
                }
                else
                {
                    _captureSetter = setter;
                    _captureToken = token;
                    // Clears keyboard focus, so the pressed key is not also typed into a focused
                    // text box.
                    GUIUtility.keyboardControl = 0;
                    Notify(L.T("按 Esc 可取消设置。", "Press Esc to cancel."), 4f);
                }
            }
            if (GUILayout.Button(L.T("清除", "Clear"), PanelTheme.Mini, GUILayout.Width(46f), GUILayout.Height(21f)))
            {
                // Clear calls the setter with None directly and leaves any armed capture in place.
                if (setter != null)
                {
                    setter(KeyCode.None);
                }
            }
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(hint))
            {
                GUILayout.Label(hint, PanelTheme.Hint);
            }
        }

        private void HandleKeyCapture()
        {
            if (_captureToken == null)
            {
                return;
            }
            Event e = Event.current;
            if (e == null || e.type != EventType.KeyDown)
            {
                return;
            }
            KeyCode key = e.keyCode;
            // KeyDown events that carry only a character have KeyCode.None; skipping them waits
            // for a real key event.
            if (key == KeyCode.None)
            {
                return;
            }
            // Escape cancels without calling the setter, so Escape itself can never be bound.
            if (key == KeyCode.Escape)
            {
                Notify(L.T("已取消按键设置。", "Key binding cancelled."));
            }
            else
            {
                _captureSetter?.Invoke(key);
                Notify(L.T("已设置为 ", "Set to ") + key);
            }
            CancelCapture();
            // Marks the event used so it is not also handled by controls drawn later.
            e.Use();
        }

        private void CancelCapture()
        {
            _captureSetter = null;
            _captureToken = null;
        }

        protected abstract void DrawTab(int index);
        protected virtual void DrawStatusStrip() { }
        protected virtual void OnOpen() { }
        protected virtual void OnTabChanged(int index) { }
    }
}
