/*
 * Draws one IMGUI window with a mod list on the left and the selected mod's settings on the right,
 * and turns clicks, slider drags, key presses and typed text into calls to AlthingControl.Apply.
 * Opened and Closed reset per-row state. Tick rebuilds the lists from ModCatalog when something is
 * marked dirty, when the timer runs out, or when the catalog's change counter moves. Draw runs on
 * every OnGUI event: it scales the GUI to the screen, draws the window, and then runs the actions
 * that were queued while drawing. Edits and Errors keys are copied at each Layout event, so the
 * Layout and Repaint passes emit the same controls. Commit and ClearWorld mark the state dirty, so
 * the next Tick rebuilds the rows and the pane.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using PeldeBex.Core;
using Event = UnityEngine.Event;

namespace PeldeBex.Althing
{
    // ===================================================================
    //  The Althing room. One window, every PeldeBex mod's settings.
    // ---------------------------------------------------------------------
    //  It is drawn with IMGUI. Every position here is computed from the
    //  current screen size.
    //
    //  The window is scaled with the screen height, and every width inside
    //  it is derived from the scaled size rather than held fixed.
    // ===================================================================
    internal static class AlthingWindow
    {
        /// <summary>
        /// Fixed id handed to GUI.Window. IMGUI uses it to track this window from frame to frame,
        /// so it must stay the same on every call.
        /// </summary>
        private const int WindowId = 0x414C5448;
        /// <summary>
        /// Height of the title strip. GUI.DragWindow also uses it as the height of the area that
        /// drags the window.
        /// </summary>
        private const float TitleHeight = 64f;
        private const float StatusHeight = 30f;
        /// <summary>
        /// Seconds between forced refreshes in Tick. It is compared with Time.unscaledTime, so the
        /// timer keeps running while game time is paused.
        /// </summary>
        private const float RefreshEvery = 0.5f;

        // ----- what the window is showing
        private static string _search = "";
        /// <summary>
        /// Target of every commit: World sends "world" to AlthingControl.Apply and Server sends
        /// "server". It starts at World and changes only through SetScope.
        /// </summary>
        private static Scope _scope = Scope.World;
        /// <summary>
        /// Window rectangle in scaled GUI units, which are screen pixels divided by ComputeScale.
        /// It is kept between frames so a dragged position stays.
        /// </summary>
        private static Rect _rect;
        /// <summary>
        /// False until the first draw centres the window. After that the rectangle is only resized
        /// and clamped, never recentred.
        /// </summary>
        private static bool _placed;
        private static Vector2 _modScroll;
        private static Vector2 _paneScroll;
        /// <summary>
        /// Guid of the mod shown in the pane, or null when no mod can be shown.
        /// </summary>
        private static string _selected;

        // Pane state that only makes sense while its window is open.
        private static readonly Dictionary<string, string> Edits = new Dictionary<string, string>();
        /// <summary>
        /// Validation message from the last failed CommitText. It is shown under the row until the
        /// text changes, the edit is reverted, or a commit succeeds.
        /// </summary>
        private static readonly Dictionary<string, string> Errors = new Dictionary<string, string>();
        /// <summary>
        /// Snapped slider value for each row between the first drag movement and the mouse-up
        /// commit. While an entry exists, it replaces the configured number in the text box.
        /// </summary>
        private static readonly Dictionary<string, double> Drags = new Dictionary<string, double>();

        // Actions that change state are queued while the window is drawn and
        // run after it, so the lists being read by the layout are not
        // rebuilt in the middle of a pass.
        private static readonly List<Action> Deferred = new List<Action>();

        /// <summary>
        /// Copies of the Edits and Errors keys taken at each Layout event. DrawRow and DrawText use
        /// them to decide whether to add apply/revert buttons and error labels. Typing during the
        /// Repaint pass therefore cannot add or remove controls between the two passes, which IMGUI
        /// would reject as a layout mismatch.
        /// </summary>
        private static HashSet<string> _layoutEdits = new HashSet<string>();
        private static HashSet<string> _layoutErrors = new HashSet<string>();

        /// <summary>
        /// Catalog snapshot taken by Refresh. It is replaced as a whole and is not changed in
        /// place.
        /// </summary>
        private static List<ModDescription> _mods = new List<ModDescription>();
        private static SessionDescription _session = new SessionDescription();
        /// <summary>
        /// Left-hand list built from _mods by ViewModel.BuildModRows, filtered by search, scope and
        /// the show-other-mods option.
        /// </summary>
        private static List<ModRow> _rows = new List<ModRow>();
        /// <summary>
        /// Pane model for the selected mod. It is null only when no mod can be selected at all.
        /// </summary>
        private static PaneModel _pane;
        private static float _nextRefresh;
        /// <summary>
        /// Last ModCatalog.ChangeCounterSum recorded by Refresh. Tick compares it on every call to
        /// notice catalog changes between timer refreshes.
        /// </summary>
        private static int _counter = -1;
        /// <summary>
        /// Set by search edits, Select, SetScope, Commit and ClearWorld. The next Tick then
        /// refreshes whatever the timer says.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Only the first drawing exception is logged. A frame that keeps failing therefore does
        /// not write a warning on every OnGUI event.
        /// </summary>
        private static bool _loggedDrawError;
        /// <summary>
        /// Pane whose key column was last measured. The check compares references, so the column is
        /// measured again only after Rebuild creates a new PaneModel.
        /// </summary>
        private static PaneModel _measuredPane;
        /// <summary>
        /// Set during DrawContents whenever the search box or a row's text field has keyboard
        /// focus. It is copied to TextFocused when the pass ends.
        /// </summary>
        private static bool _bodyFocus;

        // Widths, derived from the scaled size.
        private static float _paneWidth = 600f;
        /// <summary>
        /// Width of the key-name column. DrawPane recomputes it once for each new pane from the
        /// widest keys, as measured by MeasureKey.
        /// </summary>
        private static float _keyColumn = ViewModel.KeyColumnMin;

        // IMGUI state that belongs to one control having the keyboard.
        private static string _capturing; // id of a key-capture box, if any
        /// <summary>
        /// Only one option list is open at a time. Clicking its button again, or choosing an
        /// option, sets this back to null.
        /// </summary>
        private static string _dropdown;  // id of an open option list, if any

        /// <summary>
        /// True while a key-binding button is waiting for a key press. In that state DrawInner's
        /// Esc handling cancels the capture instead of closing the window.
        /// </summary>
        internal static bool CapturingKey => _capturing != null;

        // True while one of this window's own text boxes has the keyboard.
        internal static bool TextFocused { get; private set; }

        /// <summary>
        /// Clears leftover row state and the search text. It then refreshes immediately, so the
        /// first frame shows the current catalog instead of waiting for Tick.
        /// </summary>
        internal static void Opened()
        {
            ResetTransient();
            _search = "";
            _counter = -1;
            Refresh(Time.unscaledTime);
        }

        /// <summary>
        /// Besides clearing row state, drops IMGUI keyboard focus (keyboardControl 0) and clears
        /// TextFocused, so no hidden text field keeps taking keys.
        /// </summary>
        internal static void Closed()
        {
            ResetTransient();
            TextFocused = false;
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// Clears only per-row and per-control state: edits, errors, drags, queued actions, the key
        /// capture and the open option list. Selection, scroll positions, search text and scope are
        /// left as they are.
        /// </summary>
        private static void ResetTransient()
        {
            Edits.Clear();
            Errors.Clear();
            Drags.Clear();
            Deferred.Clear();
            _capturing = null;
            _dropdown = null;
        }

        /// <summary>
        /// Runs the same cleanup as Closed, then frees the theme's resources through Theme.Destroy.
        /// </summary>
        internal static void Shutdown()
        {
            Closed();
            Theme.Destroy();
        }

        internal static void Tick(float now)
        {
            // There are three triggers: the dirty flag, the half-second timer, or a changed
            // catalog counter. For example, after a refresh at 9.6 the next timed refresh is at
            // 10.1, so a Tick at 10.0 does nothing unless one of the other two triggers has fired.
            if (_dirty || now >= _nextRefresh || ModCatalog.ChangeCounterSum() != _counter)
            {
                Refresh(now);
            }
        }

        private static ViewOptions Options()
        {
            // Builds the current view options. When the config is not loaded (Plugin.Cfg is null),
            // other mods are shown.
            return new ViewOptions
            {
                Search = _search,
                Scope = _scope,
                ShowOtherMods = Plugin.Cfg == null || Plugin.Cfg.ShowOtherMods.Value
            };
        }

        private static void Refresh(float now)
        {
            // If the catalog throws, the previous lists are kept and a warning is logged. The
            // counter and timer below are still updated, so a failing catalog is retried at the
            // normal interval and not on every Tick.
            try
            {
                _mods = ModCatalog.Build();
                _session = ModCatalog.Session();
                Rebuild();
            }
            catch (Exception ex)
            {
                Log.Warning("Could not refresh the Althing lists: " + ex.Message);
            }

            _counter = ModCatalog.ChangeCounterSum();
            _nextRefresh = now + RefreshEvery;
            _dirty = false;
        }

        private static void Rebuild()
        {
            // Rows are rebuilt before the selection is checked, because the fallback below picks
            // from the new rows.
            ViewOptions options = Options();
            _rows = ViewModel.BuildModRows(_mods, _session, options);

            // The selection is kept while that mod still exists. A non-PeldeBex mod is dropped once
            // other mods are hidden.
            ModDescription selected = _mods.FirstOrDefault(m => m.Guid == _selected);
            if (selected != null && !selected.IsSuite && !options.ShowOtherMods)
            {
                selected = null;
            }

            if (selected == null)
            {
                // The fallback is the first listed row. If the search leaves no rows, it is the
                // first mod that the show-other-mods option still allows, so the pane can show a
                // mod while the list reads "No mods match".
                selected = _rows.Count > 0
                    ? _rows[0].Mod
                    : _mods.FirstOrDefault(m => m.IsSuite || options.ShowOtherMods);
                _selected = selected != null ? selected.Guid : null;
            }

            // Builds a new PaneModel on every rebuild. The new reference makes DrawPane measure
            // the key column again.
            _pane = selected == null ? null : ViewModel.BuildPane(selected, _session, options);
        }

        // ---------------------------------------------------------------
        //  Actions that change state run after the window is drawn.
        // ---------------------------------------------------------------
        private static void Defer(Action action)
        {
            // Only queues the action. Nothing runs until RunDeferred at the end of DrawInner,
            // after the window has finished drawing for this event.
            Deferred.Add(action);
        }

        private static void RunDeferred()
        {
            if (Deferred.Count == 0)
            {
                return;
            }

            // The batch is copied and the list cleared before running. An action can therefore
            // queue another without changing the list being walked, and the added action runs on
            // the next call.
            Action[] batch = Deferred.ToArray();
            Deferred.Clear();
            foreach (Action action in batch)
            {
                // Each action is isolated: a failing one is logged and the rest of the batch still
                // runs.
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Log.Warning("Althing action failed: " + ex.Message);
                }
            }
        }

        // ---------------------------------------------------------------
        //  IMGUI entry point. OnGUI runs twice a frame, a Layout pass and a
        //  Repaint pass, and both walk the same tree.
        // ---------------------------------------------------------------
        internal static void Draw()
        {
            // Exceptions are caught here so a broken frame does not escape into the caller's
            // OnGUI. Only the first one is logged, through _loggedDrawError.
            try
            {
                DrawInner();
            }
            catch (Exception ex)
            {
                if (!_loggedDrawError)
                {
                    _loggedDrawError = true;
                    Log.Warning("Althing could not draw a frame: " + ex.Message);
                }
            }
        }

        private static float ComputeScale()
        {
            // A 1080-line screen is scale 1; the user's own scale multiplies it.
            float autoScale = Mathf.Clamp(Screen.height / 1080f, 0.5f, 4f);
            float user = Plugin.Cfg != null ? Mathf.Clamp(Plugin.Cfg.Scale.Value, ModConfig.MinScale, ModConfig.MaxScale) : 1f;
            return autoScale * user;
        }

        private static void DrawInner()
        {
            Event ev = Event.current;
            Theme.Ensure();

            // Esc cancels a key capture, or else closes the window.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                // The Esc event is consumed so nothing else handles it. The early return skips
                // drawing and RunDeferred for this event.
                ev.Use();
                if (_capturing != null)
                {
                    _capturing = null;
                }
                else
                {
                    AlthingControl.SetOpen(false);
                }
                return;
            }

            if (ev.type == EventType.Layout)
            {
                // Snapshot taken only at Layout, so the Repaint pass that follows sees the same
                // set of pending edits and errors.
                _layoutEdits = new HashSet<string>(Edits.Keys);
                _layoutErrors = new HashSet<string>(Errors.Keys);
            }

            float scale = ComputeScale();
            Matrix4x4 priorMatrix = GUI.matrix;
            // Every coordinate inside the window is in unscaled units. The finally block restores
            // the prior matrix even if drawing throws, so other OnGUI code is not scaled.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // A low depth draws this window in front of IMGUI content that has a higher depth.
            GUI.depth = -1000;
            try
            {
                float screenW = Screen.width / scale;
                float screenH = Screen.height / scale;
                // Example: 1920x1080 at scale 1 gives winW = min(1060, 1880) = 1060 and winH =
                // min(700, 1040) = 700. The floors of 480 and 360 apply even when the screen is
                // smaller than that.
                float winW = Mathf.Max(480f, Mathf.Min(1060f, screenW - 40f));
                float winH = Mathf.Max(360f, Mathf.Min(700f, screenH - 40f));
                if (!_placed)
                {
                    _rect = new Rect((screenW - winW) / 2f, (screenH - winH) / 2f, winW, winH);
                    _placed = true;
                }
                _rect.width = winW;
                _rect.height = winH;
                // Keeps the window on screen after a resize or a drag. Max(0, ...) pins it to the
                // top-left corner when the window is larger than the screen.
                _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, screenW - winW));
                _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, screenH - winH));

                // GUI.Window returns the rectangle as moved by GUI.DragWindow, and it is stored
                // back so the move persists.
                _rect = GUI.Window(WindowId, _rect, DrawContents, GUIContent.none, Theme.Window);
            }
            finally
            {
                GUI.matrix = priorMatrix;
            }

            // Runs after the scaled window is finished for this event, so the next event's Layout
            // pass sees the new state.
            RunDeferred();
        }

        private static void DrawContents(int id)
        {
            // Reset before drawing and published in the finally block, so TextFocused stays
            // accurate even when drawing throws.
            _bodyFocus = false;
            try
            {
                DrawContentsInner(id);
            }
            finally
            {
                TextFocused = _bodyFocus;
            }
        }

        private static void DrawContentsInner(int id)
        {
            Event e = Event.current;
            float winW = _rect.width;
            // Example: winW 1060 gives a list of min(292, 360.4) = 292 and a pane width of 1060 -
            // 58 - 292 = 710. winW 480 gives a list of 163.2 and a pane width of 258.8.
            float modList = Mathf.Min(292f, winW * 0.34f);
            _paneWidth = winW - 14f - modList - 12f - 14f - 18f;

            // ------------------------------------------------ title bar
            GUILayout.BeginHorizontal(GUILayout.Height(TitleHeight));
            GUILayout.Space(18f);
            GUILayout.BeginVertical();
            GUILayout.Space(8f);
            GUILayout.Label("Althing", Theme.Title, GUILayout.Height(28f));
            GUILayout.Label("Where the laws of your realm are set.", Theme.Tagline, GUILayout.Height(20f));
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical();
            GUILayout.Space(18f);
            if (GUILayout.Button("Close  (Esc)", Theme.Button, GUILayout.Width(110f), GUILayout.Height(26f)))
            {
                // Deferred so the window finishes this pass before it is closed.
                Defer(() => AlthingControl.SetOpen(false));
            }
            GUILayout.EndVertical();
            GUILayout.Space(16f);
            GUILayout.EndHorizontal();
            Rule();

            // ------------------------------------------------ search
            GUILayout.BeginHorizontal();
            GUILayout.Space(14f);
            // Naming the field lets the focus check below recognise it. Row fields use the same
            // "ybk:" prefix followed by their row id.
            GUI.SetNextControlName("ybk:search");
            string beforeSearch = _search;
            _search = GUILayout.TextField(_search, 80, Theme.Field, GUILayout.Height(28f));
            bool searchFocused = GUI.GetNameOfFocusedControl() == "ybk:search";
            if (searchFocused)
            {
                _bodyFocus = true;
            }
            // The placeholder is drawn only at Repaint, only when the field is empty and
            // unfocused, and over the rectangle the text field just took.
            if (_search.Length == 0 && !searchFocused && e.type == EventType.Repaint)
            {
                Rect box = GUILayoutUtility.GetLastRect();
                GUI.Label(new Rect(box.x + 10f, box.y, box.width - 20f, box.height), "Search mods and settings", Theme.MutedText);
            }
            if (_search != beforeSearch)
            {
                // The rows and pane are not rebuilt during this pass. The flag makes the next Tick
                // rebuild them with the new search.
                _dirty = true;
            }
            GUILayout.Space(14f);
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);

            // ------------------------------------------------ body
            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
            GUILayout.Space(14f);

            GUILayout.BeginVertical(GUILayout.Width(modList));
            DrawMods();
            GUILayout.EndVertical();

            GUILayout.Space(12f);

            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            DrawPane();
            GUILayout.EndVertical();

            GUILayout.Space(14f);
            GUILayout.EndHorizontal();
            Rule();

            // ------------------------------------------------ status bar
            string hover = GUI.tooltip;
            string status = string.IsNullOrEmpty(hover) ? ViewModel.StatusLine(_session, LastResultText) : hover;
            GUILayout.BeginHorizontal(GUILayout.Height(StatusHeight));
            GUILayout.Space(16f);
            GUILayout.Label(status, Theme.Status, GUILayout.Height(StatusHeight));
            GUILayout.EndHorizontal();

            // Dragging the title strip moves the window, except over the
            // close button at its right end.
            GUI.DragWindow(new Rect(0f, 0f, Mathf.Max(0f, winW - 140f), TitleHeight));
        }

        private static void Rule()
        {
            // The rectangle is reserved on every event to keep the layout identical. The texture
            // is drawn only at Repaint.
            Rect r = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(r, Theme.LineTexture);
            }
        }

        // ---------------------------------------------------------------
        //  Mod list
        // ---------------------------------------------------------------
        private static void DrawMods()
        {
            Event ev = Event.current;
            _modScroll = GUILayout.BeginScrollView(_modScroll, GUILayout.ExpandHeight(true));

            // A group header is emitted before the first suite row and before the first non-suite
            // row. Each header appears at most once, whatever the row order.
            bool sawSuite = false;
            bool sawOther = false;
            foreach (ModRow row in _rows)
            {
                if (row.IsSuite && !sawSuite)
                {
                    sawSuite = true;
                    GUILayout.Label("PELDEBEX", Theme.Group, GUILayout.Height(22f));
                }
                if (!row.IsSuite && !sawOther)
                {
                    sawOther = true;
                    GUILayout.Space(6f);
                    GUILayout.Label("OTHER MODS", Theme.Group, GUILayout.Height(22f));
                }

                // Each row takes a fixed 42-unit-high rectangle from the layout. Its contents are
                // then placed at absolute positions inside it.
                Rect r = GUILayoutUtility.GetRect(10f, 42f, GUILayout.ExpandWidth(true));
                bool selectedRow = row.Mod.Guid == _selected;

                // The toggle sits 64 units in from the row's right edge and is 52 units wide.
                Rect toggleRect = new Rect(r.xMax - 64f, r.y + 10f, 52f, 22f);
                bool hasToggle = row.MasterSwitch != null;

                if (ev.type == EventType.Repaint)
                {
                    if (selectedRow)
                    {
                        GUI.DrawTexture(r, Theme.AccentDimTexture);
                        GUI.DrawTexture(new Rect(r.x, r.y, 3f, r.height), Theme.AccentTexture);
                    }
                    else if (r.Contains(ev.mousePosition))
                    {
                        GUI.DrawTexture(r, Theme.CardTexture);
                    }
                }

                // The name gets the row width minus 84 when a toggle is present, or minus 20
                // otherwise. FitToWidth shortens it to that width as measured in the ModName
                // style.
                float textWidth = r.width - (hasToggle ? 84f : 20f);
                string title = ViewModel.ListName(row.Mod.Name, row.IsSuite);
                GUI.Label(new Rect(r.x + 12f, r.y + 3f, textWidth, 20f),
                    ViewModel.FitToWidth(title, t => Theme.ModName.CalcSize(new GUIContent(t)).x, textWidth),
                    Theme.ModName);

                string line = row.Mod.Version.Length > 0 ? "v" + row.Mod.Version : "";
                if (row.Mod.IsSuite && !row.Mod.Active)
                {
                    line += "  (off in its config)";
                }
                GUI.Label(new Rect(r.x + 12f, r.y + 22f, textWidth, 16f), line, Theme.ModVersion);

                if (hasToggle)
                {
                    // The tooltip describes the click (the opposite state and where it is stored)
                    // when the switch is editable. Otherwise it shows the row's MasterNote.
                    string note = row.MasterEditable
                        ? "Turn " + row.Mod.Name + " " + (row.MasterOn ? "off" : "on") + " (" + row.MasterSource + ")"
                        : row.MasterNote;
                    bool prior = GUI.enabled;
                    // A disabled GUI.Button is drawn greyed and ignores clicks. The prior enabled
                    // state is restored right after.
                    GUI.enabled = row.MasterEditable;
                    bool clicked = GUI.Button(toggleRect,
                        new GUIContent(row.MasterOn ? "ON" : "OFF", note),
                        row.MasterOn ? Theme.PillOn : Theme.Pill);
                    GUI.enabled = prior;
                    if (clicked)
                    {
                        ModRow captured = row;
                        // The closure uses a copy of the row. When it runs, it builds a fresh
                        // SettingRow for the master switch from the current session and scope, and
                        // commits the opposite of the state shown.
                        Defer(() => Commit(ViewModel.BuildRow(captured.Mod, captured.MasterSwitch, _session, _scope),
                            captured.MasterOn ? "false" : "true"));
                    }
                }

                if (ev.type == EventType.MouseDown && ev.button == 0 && r.Contains(ev.mousePosition))
                {
                    // Clicks inside the toggle are excluded, so pressing the switch does not also
                    // change the selection. Use stops other controls from handling this press.
                    if (!hasToggle || !toggleRect.Contains(ev.mousePosition))
                    {
                        string guid = row.Mod.Guid;
                        Defer(() => Select(guid));
                        ev.Use();
                    }
                }
            }

            if (_rows.Count == 0)
            {
                GUILayout.Label("No mods match.", Theme.Note);
            }

            GUILayout.EndScrollView();
        }

        private static void Select(string guid)
        {
            // Pending edits belonged to the old mod's rows, so they are cleared and the pane
            // scroll resets. The dirty flag makes the next Tick rebuild _pane for the new mod.
            _selected = guid;
            _paneScroll = Vector2.zero;
            ResetTransient();
            _dirty = true;
        }

        // ---------------------------------------------------------------
        //  Settings pane
        // ---------------------------------------------------------------
        private static void DrawPane()
        {
            if (_pane == null)
            {
                GUILayout.Label("No mods to show.", Theme.Note);
                return;
            }

            ModDescription mod = _pane.Mod;

            // The key column is measured once per PaneModel, across every row of every section,
            // and not on every frame.
            if (!ReferenceEquals(_measuredPane, _pane))
            {
                _measuredPane = _pane;
                _keyColumn = ViewModel.KeyColumnWidth(
                    _pane.Sections.SelectMany(x => x.Rows).Select(r => r.Setting.Key),
                    MeasureKey);
            }

            // The name is shortened to the pane width using the Key style, the same style it is
            // drawn in.
            GUILayout.Label(ViewModel.FitToWidth(mod.Name, MeasureKey, _paneWidth), Theme.Key, GUILayout.Height(22f));
            GUILayout.Label(ViewModel.FitToWidth(mod.Guid + (mod.Version.Length > 0 ? "   v" + mod.Version : ""),
                t => Theme.ModVersion.CalcSize(new GUIContent(t)).x, _paneWidth), Theme.ModVersion, GUILayout.Height(16f));

            foreach (string note in _pane.Notes)
            {
                GUILayout.Label(note, Theme.Note);
            }

            if (_pane.ShowScope)
            {
                GUILayout.Space(4f);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Changes go to", Theme.MutedText, GUILayout.Width(100f), GUILayout.Height(26f));
                // Each scope button queues a change only when its scope is not already active, so
                // clicking the lit button does nothing.
                if (GUILayout.Button("This world", _scope == Scope.World ? Theme.ButtonAccent : Theme.Button,
                        GUILayout.Width(120f), GUILayout.Height(26f)) && _scope != Scope.World)
                {
                    Defer(() => SetScope(Scope.World));
                }
                if (GUILayout.Button("Server default", _scope == Scope.Server ? Theme.ButtonAccent : Theme.Button,
                        GUILayout.Width(130f), GUILayout.Height(26f)) && _scope != Scope.Server)
                {
                    Defer(() => SetScope(Scope.Server));
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Label(_scope == Scope.World
                    ? "This world only. The server default applies to every world without its own value."
                    : "The server's own default, for every world that has no value of its own.", Theme.MutedText);
            }
            GUILayout.Space(6f);

            _paneScroll = GUILayout.BeginScrollView(_paneScroll, GUILayout.ExpandHeight(true));

            if (_pane.Sections.Count == 0)
            {
                // Tells apart a mod that has no settings from one whose settings are all filtered
                // out by the search.
                GUILayout.Label(mod.Settings.Count == 0
                    ? "This mod has no settings to show."
                    : "No settings match your search.", Theme.Note);
            }

            foreach (SectionRows section in _pane.Sections)
            {
                GUILayout.Space(6f);
                GUILayout.Label(section.Name, Theme.Section, GUILayout.Height(24f));
                foreach (SettingRow row in section.Rows)
                {
                    DrawRow(row);
                }
            }

            GUILayout.Space(10f);
            GUILayout.EndScrollView();
        }

        private static float MeasureKey(string text)
        {
            return Theme.Key.CalcSize(new GUIContent(text)).x;
        }

        // The width the buttons after a row's control take: apply and revert
        // while an edit is pending, otherwise default and clear.
        private static float Tail(SettingRow row, bool pending)
        {
            if (pending)
            {
                return 120f;
            }
            // Example: a row that can both reset and clear reserves 74 + 60 = 134. A pending edit
            // always reserves 120, whatever the row allows.
            float t = 0f;
            if (row.CanReset) t += 74f;
            if (row.CanClearWorld) t += 60f;
            return t;
        }

        private static float Fit(SettingRow row, float preferred, bool text = false)
        {
            // Text controls reserve the wider of the two tails, because apply/revert can replace
            // default/clear. Example: a CanReset-only row reserves max(74, 120) = 120 for text,
            // but 74 for other controls.
            float tail = Mathf.Max(Tail(row, false), text ? Tail(row, true) : 0f);
            return ViewModel.ControlWidth(_paneWidth, _keyColumn, tail, preferred);
        }

        // Checks every row of every shown mod against the pane's width,
        // counts key names that are cut, and checks each mod's id line.
        internal static List<string> LayoutProblems(out int rowsChecked, out int namesCut, out float paneWidth)
        {
            // A diagnostic that reads the pane width from the last drawn frame. It builds a pane
            // for every visible mod without the search text, so rows hidden by the current search
            // are checked too.
            List<string> problems = new List<string>();
            paneWidth = _paneWidth;
            rowsChecked = 0;
            namesCut = 0;

            ViewOptions options = Options();

            foreach (ModDescription mod in _mods)
            {
                if (!mod.IsSuite && !options.ShowOtherMods)
                {
                    continue;
                }

                PaneModel pane = ViewModel.BuildPane(mod, _session,
                    new ViewOptions { Scope = options.Scope, ShowOtherMods = options.ShowOtherMods });
                List<SettingRow> rows = pane.Sections.SelectMany(s => s.Rows).ToList();
                float keyColumn = ViewModel.KeyColumnWidth(rows.Select(r => r.Setting.Key), MeasureKey);

                foreach (SettingRow row in rows)
                {
                    rowsChecked++;
                    if (MeasureKey(row.Setting.Key) > keyColumn)
                    {
                        namesCut++;
                    }

                    // Preferred widths match those DrawControl asks for: bool 56, ranged number
                    // 264 (slider plus box), plain number 140, enum, key code or read-only 220,
                    // anything else 300.
                    float preferred =
                        row.Setting.Kind == ValueKind.Bool ? 56f :
                        row.Setting.Kind == ValueKind.Int || row.Setting.Kind == ValueKind.Float
                            ? (row.Setting.HasRange ? 264f : 140f) :
                        row.Setting.Kind == ValueKind.Enum || row.Setting.Kind == ValueKind.KeyCode ||
                        row.Setting.Kind == ValueKind.ReadOnly ? 220f : 300f;

                    ValueKind k = row.Setting.Kind;
                    // These are the kinds DrawControl draws through DrawText, which can show
                    // apply/revert. Only they reserve the pending tail.
                    bool wantsText = k != ValueKind.Bool && k != ValueKind.Enum && k != ValueKind.KeyCode && k != ValueKind.ReadOnly;

                    float tail = Mathf.Max(Tail(row, false), wantsText ? Tail(row, true) : 0f);
                    float allowed = ViewModel.ControlWidth(paneWidth, keyColumn, tail, preferred);

                    // The row's total width plus 16 units of slack. Example: key column 200,
                    // control 300 and tail 134 need 650, which fits a 710 pane. A row is also
                    // reported when its control is squeezed to 60 or less below its preferred
                    // width.
                    float need = keyColumn + allowed + tail + 16f;
                    if (need > paneWidth + 0.5f || (allowed < preferred && allowed <= 60f))
                    {
                        problems.Add(mod.Name + " " + row.Setting.FullKey + ": needs " + need.ToString("F0") + " of " + paneWidth.ToString("F0"));
                    }
                }

                // The id line is built as the pane builds it, shortened, then measured again. It
                // is reported if even the shortened text is wider than the pane.
                string idLine = ViewModel.FitToWidth(
                    mod.Guid + "   v" + mod.Version,
                    t => Theme.ModVersion.CalcSize(new GUIContent(t)).x, paneWidth);
                if (Theme.ModVersion.CalcSize(new GUIContent(idLine)).x > paneWidth + 0.5f)
                {
                    problems.Add(mod.Name + ": the id line does not fit");
                }
            }

            return problems;
        }

        private static void SetScope(Scope scope)
        {
            // Pending edits and errors were typed for the previous target, so they are dropped
            // along with the change of scope.
            _scope = scope;
            ResetTransient();
            _dirty = true;
        }

        private static void DrawRow(SettingRow row)
        {
            SettingDescription s = row.Setting;
            string id = row.Id;

            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            GUILayout.BeginHorizontal();

            // A shortened key gets the full key as its tooltip, which the status bar then shows. A
            // key that fits gets no tooltip.
            string name = ViewModel.FitToWidth(s.Key, MeasureKey, _keyColumn);
            GUILayout.Label(new GUIContent(name, name == s.Key ? null : s.FullKey),
                Theme.Key, GUILayout.Width(_keyColumn), GUILayout.Height(28f));

            bool priorEnabled = GUI.enabled;
            GUI.enabled = row.Editable;
            DrawControl(row);
            GUI.enabled = priorEnabled;
            GUILayout.FlexibleSpace();
            // If the row had a pending edit at Layout, DrawText has drawn apply/revert, so default
            // and clear are left out. Using the snapshot keeps the button count the same in both
            // passes.
            bool drawnAtLayout = _layoutEdits.Contains(id);

            if (!drawnAtLayout && row.CanReset && GUILayout.Button("default", Theme.Button,
                    GUILayout.Width(70f), GUILayout.Height(24f)))
            {
                Defer(() => Commit(row, s.DefaultText));
            }
            if (!drawnAtLayout && row.CanClearWorld && GUILayout.Button(
                    new GUIContent("clear", "Remove this world's value so the server default applies again."),
                    Theme.Button, GUILayout.Width(56f), GUILayout.Height(24f)))
            {
                Defer(() => ClearWorld(row));
            }

            GUILayout.EndHorizontal();

            // The option list opens under the row only for an editable enum whose id matches the
            // open dropdown.
            if (s.Kind == ValueKind.Enum && _dropdown == id && row.Editable)
            {
                DrawOptions(row);
            }

            if (!string.IsNullOrEmpty(s.Description))
            {
                GUILayout.Label(s.Description, Theme.MutedText);
            }
            GUILayout.Label(row.SourceText + (string.IsNullOrEmpty(s.DefaultText) ? "" : "      default: " + s.DefaultText), Theme.Source);

            if (!row.Editable && row.LockedReason.Length > 0)
            {
                GUILayout.Label(row.LockedReason, Theme.MutedText);
            }

            // The check uses the Layout snapshot. If the error was removed since then, TryGetValue
            // finds nothing and an empty label keeps the layout the same.
            if (_layoutErrors.Contains(id))
            {
                string message;
                Errors.TryGetValue(id, out message);
                GUILayout.Label(message ?? "", Theme.ErrorText);
            }

            GUILayout.Space(2f);
            GUILayout.EndVertical();

            Rect rule = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(rule, Theme.LineTexture);
            }
            GUILayout.Space(5f);
        }

        private static void DrawControl(SettingRow row)
        {
            SettingDescription s = row.Setting;
            string id = row.Id;
            // A null shown value is drawn as empty text, so every branch below gets a string.
            string shown = row.ShownText ?? "";

            switch (s.Kind)
            {
                case ValueKind.Bool:
                {
                    // The comparison ignores case. Any text other than "true" counts as OFF, and
                    // clicking it commits "true".
                    bool on = string.Equals(shown, "true", StringComparison.OrdinalIgnoreCase);
                    if (GUILayout.Button(on ? "ON" : "OFF", on ? Theme.PillOn : Theme.Pill,
                            GUILayout.Width(56f), GUILayout.Height(24f)))
                    {
                        Defer(() => Commit(row, on ? "false" : "true"));
                    }
                    break;
                }
                case ValueKind.Enum:
                {
                    float width = Fit(row, 220f);
                    // The label is measured with its "   v" suffix included, so the shortened text
                    // plus the suffix fits the button.
                    if (GUILayout.Button(ViewModel.FitToWidth(shown, t => Theme.Button.CalcSize(new GUIContent(t + "   v")).x, width) + "   v",
                            Theme.Button, GUILayout.Width(width), GUILayout.Height(24f)))
                    {
                        // The flip is deferred: it opens this row's list, or closes it when it is
                        // already open.
                        Defer(() => _dropdown = _dropdown == id ? null : id);
                    }
                    break;
                }
                case ValueKind.KeyCode:
                {
                    bool capturing = _capturing == id;
                    if (GUILayout.Button(capturing ? "Press a key...  (Esc cancels)" : shown,
                            capturing ? Theme.ButtonAccent : Theme.Button,
                            GUILayout.Width(Fit(row, 220f)), GUILayout.Height(24f)))
                    {
                        Defer(() => _capturing = capturing ? null : id);
                    }
                    if (capturing)
                    {
                        Event ev = Event.current;
                        // The key press is read here while the capture is active. Esc never
                        // reaches this point because DrawInner handles it first, and KeyDown
                        // events that carry no key code are skipped.
                        if (ev.type == EventType.KeyDown && ev.keyCode != KeyCode.None && ev.keyCode != KeyCode.Escape)
                        {
                            // The key is committed under its KeyCode enum name, for example "F5".
                            string key = ev.keyCode.ToString();
                            ev.Use();
                            Defer(() => { _capturing = null; Commit(row, key); });
                        }
                    }
                    break;
                }
                case ValueKind.Int:
                case ValueKind.Float:
                {
                    DrawNumber(row, shown);
                    break;
                }
                case ValueKind.ReadOnly:
                {
                    // Read-only values are shown as a label, sized as enum and key-code controls
                    // are.
                    GUILayout.Label(shown, Theme.Key, GUILayout.Width(Fit(row, 220f)), GUILayout.Height(24f));
                    break;
                }
                default:
                {
                    // Every remaining kind is a free text field with a preferred width of 300. Its
                    // tail is reserved for apply/revert.
                    DrawText(row, shown, Fit(row, 300f, true));
                    break;
                }
            }
        }

        private static void DrawOptions(SettingRow row)
        {
            GUILayout.BeginHorizontal();
            // The indent is the key column plus 6, which lines the list up under the control and
            // not under the key name.
            GUILayout.Space(_keyColumn + 6f);
            GUILayout.BeginVertical(GUILayout.Width(Fit(row, 220f)));
            foreach (string option in row.Setting.Options)
            {
                // The current value matches regardless of case and is marked with "> " and the
                // accent style.
                bool current = SameOption(option, row.ShownText);
                if (GUILayout.Button((current ? "> " : "   ") + option,
                        current ? Theme.ButtonAccent : Theme.DropdownOption, GUILayout.Height(22f)))
                {
                    string chosen = option;
                    Defer(() => { _dropdown = null; Commit(row, chosen); });
                }
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        private static bool SameOption(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // ---------------------------------------------------------------
        //  Numbers: slider plus text box. The text box commits on Enter or
        //  with its apply button and says what was wrong, it does not
        //  silently clamp.
        // ---------------------------------------------------------------
        private static void DrawNumber(SettingRow row, string shown)
        {
            SettingDescription s = row.Setting;
            string id = row.Id;
            bool isInt = s.Kind == ValueKind.Int;

            if (s.HasRange)
            {
                double current;
                // Starting point: the drag value if a drag is in progress, otherwise the parsed
                // shown text, otherwise Min when the text does not parse.
                if (!Drags.TryGetValue(id, out current))
                {
                    double parsed;
                    current = ValueRules.TryParseDouble(shown, out parsed) ? parsed : s.Min.Value;
                }

                // The slider gets the fitted width minus the 90-unit text box and 4 units of gap,
                // but never less than 60.
                float width = Mathf.Max(60f, Fit(row, 264f, true) - 90f - 4f);
                float newValue = GUILayout.HorizontalSlider((float)current, (float)s.Min.Value, (float)s.Max.Value,
                    GUILayout.Width(width), GUILayout.Height(24f));

                // Only real changes outside the Layout pass are stored, snapped by
                // ValueRules.SliderValue (whole numbers for ints). Moving the slider also clears
                // any old error.
                if (Mathf.Abs(newValue - (float)current) > 1e-06f && Event.current.type != EventType.Layout)
                {
                    double snapped = ValueRules.SliderValue(newValue, s.Min.Value, s.Max.Value, isInt);
                    Drags[id] = snapped;
                    Errors.Remove(id);
                }

                // Releasing commits; dragging only stretches the number.
                if (Event.current.rawType == EventType.MouseUp && Drags.TryGetValue(id, out double released))
                {
                    string text = isInt
                        ? ((long)Math.Round(released)).ToString(CultureInfo.InvariantCulture)
                        : ValueRules.Format(released);
                    Defer(() => Commit(row, text));
                }

                // While a value is being dragged, the shown text follows the
                // slider rather than the last config value.
                if (Drags.TryGetValue(id, out double dragging))
                {
                    shown = isInt
                        ? ((long)Math.Round(dragging)).ToString(CultureInfo.InvariantCulture)
                        : ValueRules.Format(dragging);
                }
            }

            // A ranged number gets a fixed 90-unit box next to its slider. An unranged one gets
            // its own fitted width.
            DrawText(row, shown, s.HasRange ? 90f : Fit(row, 140f, true));
        }

        private static void DrawText(SettingRow row, string shown, float width)
        {
            Event ev = Event.current;
            SettingDescription s = row.Setting;
            string id = row.Id;
            string name = "ybk:" + id;

            bool pending = Edits.TryGetValue(id, out string buffer);
            // A pending edit replaces the configured text until it is committed or reverted.
            string value = pending ? buffer : shown;

            // Enter is checked before the field is drawn, while the event is still unchanged, and
            // only when this field holds focus.
            bool commitNow = ev.type == EventType.KeyDown
                && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                && GUI.GetNameOfFocusedControl() == name;

            GUI.SetNextControlName(name);
            string next = GUILayout.TextField(value, 1024,
                pending ? Theme.FieldPending : Theme.Field,
                GUILayout.Width(width), GUILayout.Height(24f));
            if (GUI.GetNameOfFocusedControl() == name)
            {
                _bodyFocus = true;
            }

            // Any change clears the row's error. Typing back to exactly the shown text removes the
            // edit, so the row stops counting as pending.
            if (next != value)
            {
                Edits[id] = next;
                if (next == shown)
                {
                    Edits.Remove(id);
                }
                Errors.Remove(id);
                value = next;
            }

            if (commitNow)
            {
                // Consumes Enter so no other control acts on it. The commit is deferred with a
                // copy of the current text.
                ev.Use();
                string typed = value;
                Defer(() => CommitText(row, typed));
            }

            // Apply and revert follow the Layout snapshot, so they appear from the first Layout
            // pass after the first keystroke.
            if (_layoutEdits.Contains(id))
            {
                if (GUILayout.Button("apply", Theme.ButtonAccent, GUILayout.Width(56f), GUILayout.Height(24f)))
                {
                    string typed = value;
                    Defer(() => CommitText(row, typed));
                }
                if (GUILayout.Button("revert", Theme.Button, GUILayout.Width(56f), GUILayout.Height(24f)))
                {
                    // Revert drops the buffer and the error and writes nothing.
                    Defer(() => { Edits.Remove(id); Errors.Remove(id); });
                }
            }
        }

        private static void CommitText(SettingRow row, string typed)
        {
            SettingDescription s = row.Setting;
            string id = row.Id;
            string text = typed ?? "";

            // Int and Float text is parsed and range-checked against Min and Max. On failure the
            // message is stored and the edit is kept, so it can be corrected. On success the
            // number is written back in invariant form. Other kinds pass through unchanged.
            if (s.Kind == ValueKind.Int)
            {
                long number;
                string error;
                if (!ValueRules.TryParseInt(text, s.Min, s.Max, out number, out error))
                {
                    Errors[id] = error;
                    return;
                }
                text = number.ToString(CultureInfo.InvariantCulture);
            }
            else if (s.Kind == ValueKind.Float)
            {
                double number;
                string error;
                if (!ValueRules.TryParseFloat(text, s.Min, s.Max, out number, out error))
                {
                    Errors[id] = error;
                    return;
                }
                text = ValueRules.Format(number);
            }

            Commit(row, text);
        }

        private static void Commit(SettingRow row, string text)
        {
            string id = row.Id;
            // Clears all per-row state before applying, so the row shows the stored value after
            // the rebuild triggered by the dirty flag.
            Errors.Remove(id);
            Edits.Remove(id);
            Drags.Remove(id);
            AlthingControl.Apply(row.Mod.Guid, row.Setting, text, _scope == Scope.World ? "world" : "server");
            _dirty = true;
        }

        private static void ClearWorld(SettingRow row)
        {
            string id = row.Id;
            Errors.Remove(id);
            Edits.Remove(id);
            Drags.Remove(id);
            // Clearing sends empty text with the "clearworld" target instead of the current scope.
            AlthingControl.Apply(row.Mod.Guid, row.Setting, "", "clearworld");
            _dirty = true;
        }

        /// <summary>
        /// Passed to ViewModel.StatusLine whenever no tooltip is hovered. It starts empty.
        /// </summary>
        internal static string LastResultText = "";
    }
}
