/*
 * Draws an IMGUI overlay panel that lists the player's pinned achievements and their unfinished
 * goals, and lets the player pin, unpin and drag the panel only while the game's pause menu is
 * open. Update rebuilds cached rich-text blocks from the pin store and the progress reader on a
 * throttled unscaled-time timer, so OnGUI only lays out and draws those blocks and never queries
 * progress for each GUI event. The picker list is built once, when the + button opens it. The
 * panel's position comes from a drag in progress, then a saved normalized position, then a
 * configured anchor, and a drag that moved the panel writes its position back to the config.
 * Styles and textures are created lazily on the first frame that actually draws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AchievementProgress.Config;
using AchievementProgress.Core;
using UnityEngine;

namespace AchievementProgress.UI
{
    /// <summary>
    /// Panel de logros fijados (hasta 3). En pausa: gestionar. Fuera: solo consulta.
    /// </summary>
    public sealed class AchievementTracker : MonoBehaviour
    {
        /// <summary>
        /// Cap on goal lines gathered per pinned achievement; any further incomplete goals are
        /// summarized as a single "…y N más" line.
        /// </summary>
        private const int MaxGoalRowsPerPin = 8;
        private const float RowIconSize = 32f;
        /// <summary>
        /// Side length of the square toolbar button; it also sets the toolbar height and the
        /// toolbar's vertical offset from the panel's bottom edge.
        /// </summary>
        private const float ToolbarBtn = 22f;
        private const float UnpinSize = 22f;
        /// <summary>
        /// Upper bound for the panel height. The picker always uses this full height, and the
        /// pinned view is clamped to it, with a scroll view absorbing any overflow.
        /// </summary>
        private const float MaxPanelHeight = 420f;

        /// <summary>
        /// Lazily built by EnsureStyles; a null _panelStyle is the signal that none of these styles
        /// or textures exist yet.
        /// </summary>
        private GUIStyle _panelStyle;
        private GUIStyle _innerStyle;
        private GUIStyle _titleStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _hintStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _iconButtonStyle;
        private GUIStyle _unpinButtonStyle;
        private GUIStyle _pickerRowStyle;

        private Texture2D _panelBg;
        private Texture2D _innerBg;
        private Texture2D _accentBg;
        private Texture2D _buttonBg;
        private Texture2D _buttonHoverBg;
        private Texture2D _dangerBg;
        private Texture2D _rowBg;
        private Texture2D _rowAltBg;

        /// <summary>
        /// Unscaled time at which Update may next rebuild the pin blocks.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Every block's header and goals joined with newlines, rebuilt together with _pinBlocks
        /// and cleared whenever the panel has nothing to show.
        /// </summary>
        private string _cachedBody = string.Empty;
        /// <summary>
        /// Text shown under the panel until _statusExpire; see ShowStatus.
        /// </summary>
        private string _statusMessage = string.Empty;
        /// <summary>Reutilizado cada refresh; no asignar List nuevo.</summary>
        private readonly List<IncompleteGoal> _goalBuffer = new List<IncompleteGoal>(16);

        /// <summary>
        /// Unpinned, enabled achievements offered by the picker, ordered by RebuildPickerList.
        /// </summary>
        private readonly List<TrackedAchievement> _pickerList = new List<TrackedAchievement>(128);
        /// <summary>
        /// One entry per pinned achievement that is still locked, in the order the pin store
        /// returns them; OnGUI reads only this list, never the progress data.
        /// </summary>
        private readonly List<PinBlock> _pinBlocks = new List<PinBlock>(PinnedAchievements.MaxPins);
        /// <summary>Screen rects of the × buttons and the body's scrollbar from the last draw, so a click on them never starts a drag.</summary>
        private readonly List<Rect> _noDragRects = new List<Rect>(4);

        /// <summary>
        /// Set on a left mouse-down inside the panel. _dragMoved separates a real drag from a plain
        /// click, so a click does not save a custom position.
        /// </summary>
        private bool _dragging;
        private bool _dragMoved;
        private Vector2 _dragOffset;
        /// <summary>
        /// Last resolved or dragged top-left corner in IMGUI screen pixels; it is only used once
        /// _hasRuntimePos is set.
        /// </summary>
        private float _runtimePosX;
        private float _runtimePosY;
        private bool _hasRuntimePos;

        private bool _pickerOpen;
        private Vector2 _pickerScroll;
        private Vector2 _bodyScroll;
        private float _statusExpire;

        /// <summary>
        /// Pre-formatted rich text for one pinned achievement. Id is kept so the × button can unpin
        /// the right entry.
        /// </summary>
        private struct PinBlock
        {
            public string Id;
            public string Header;
            public string Goals;
        }

        private void Update()
        {
            // With the feature off, the cached text is dropped so nothing stale is shown if it is
            // later switched back on.
            if (!ModConfig.Enabled.Value || !ModConfig.EnableDirectionalIndicator.Value)
            {
                _cachedBody = string.Empty;
                _pinBlocks.Clear();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || !AchievementCatalog.IsReady)
            {
                _cachedBody = string.Empty;
                _pinBlocks.Clear();
                return;
            }

            // While the player hides the HUD, only the joined body is cleared; the pin blocks and
            // the refresh timer are left as they are.
            if (Hud.instance != null && Hud.instance.m_userHidden)
            {
                _cachedBody = string.Empty;
                return;
            }

            // Refreshes faster while paused, because pinning and unpinning happen there and the
            // list should react quickly. Unscaled time keeps the timer running even if the game's
            // time scale is zero.
            bool pauseUi = IsPauseMenuVisible();
            float interval = pauseUi ? 0.12f : 0.35f;
            if (Time.unscaledTime < _nextRefresh)
            {
                return;
            }

            _nextRefresh = Time.unscaledTime + interval;

            // Prunes stale pins before rebuilding, so blocks are built only from the pins that
            // remain.
            PinnedAchievements.PruneInvalid();
            RebuildPinBlocks();
        }

        private void OnGUI()
        {
            if (!ModConfig.Enabled.Value || !ModConfig.EnableDirectionalIndicator.Value)
            {
                return;
            }

            if (Player.m_localPlayer == null)
            {
                return;
            }

            bool pauseMenuOpen = IsPauseMenuVisible();
            // The pause menu itself is excluded from the check, because the panel is managed
            // inside it. Hiding the panel also closes the picker so it does not reopen by itself
            // later.
            if (ModConfig.IndicatorAutoHideOverlays.Value && IsBlockingGameUiVisible(true))
            {
                _pickerOpen = false;
                return;
            }

            if (!pauseMenuOpen)
            {
                _pickerOpen = false;
            }

            // With no pins and no pause menu there is nothing to show or manage, so not even an
            // empty frame is drawn.
            bool hasPins = PinnedAchievements.Ids.Count > 0;
            if (!hasPins && !pauseMenuOpen)
            {
                return;
            }

            Event e = Event.current;
            // Outside the pause menu the panel only displays information, so only the layout and
            // repaint passes draw it. Mouse and keyboard events return early and pass through to
            // the game untouched.
            if (!pauseMenuOpen && e.type != EventType.Repaint && e.type != EventType.Layout)
            {
                return;
            }

            EnsureStyles();

            float width = ModConfig.IndicatorWidth.Value;
            // Example: a picker always gets 420 px, while an estimate of 60 px becomes 72 and one
            // of 500 becomes 420.
            float height = _pickerOpen
                ? MaxPanelHeight
                : Mathf.Clamp(EstimateContentHeight(pauseMenuOpen, width), 72f, MaxPanelHeight);

            ResolvePosition(width, height, out float posX, out float posY);

            // The toolbar sits at the bottom: tbY is height - 28 px below the top. With a width of
            // 300 and the picker closed, reset starts at posX + 38 and is 256 px wide, ending 6 px
            // short of the right edge. With the picker open, "Cerrar" covers posX + 38 to posX +
            // 110, and reset starts at posX + 116 and is 178 px wide, again ending at posX + 294.
            float toolbarHeight = pauseMenuOpen ? 34f : 0f;
            Rect closeRect = default;
            Rect listBtnRect = default;
            Rect resetRect = default;
            if (pauseMenuOpen)
            {
                float tbY = posY + height - ToolbarBtn - 6f;
                closeRect = new Rect(posX + 10f, tbY, ToolbarBtn, ToolbarBtn);
                if (_pickerOpen)
                {
                    listBtnRect = new Rect(posX + 10f + ToolbarBtn + 6f, tbY, 72f, ToolbarBtn);
                    resetRect = new Rect(posX + 10f + ToolbarBtn + 84f, tbY, width - ToolbarBtn - 100f, ToolbarBtn);
                }
                else
                {
                    resetRect = new Rect(posX + 10f + ToolbarBtn + 6f, tbY, width - ToolbarBtn - ToolbarBtn, ToolbarBtn);
                }
            }

            // These rects are computed before dragging so that a mouse-down on a toolbar button is
            // not taken as the start of a drag. When the picker is closed, listBtnRect keeps its
            // zero default, and HandleDragging ignores zero-width rects.
            HandleDragging(pauseMenuOpen, ref posX, ref posY, width, height, closeRect, listBtnRect, resetRect);

            // The toolbar rects are computed again because HandleDragging may have moved posX and
            // posY, so the buttons follow the panel within the same event.
            if (pauseMenuOpen)
            {
                float tbY = posY + height - ToolbarBtn - 6f;
                closeRect = new Rect(posX + 10f, tbY, ToolbarBtn, ToolbarBtn);
                if (_pickerOpen)
                {
                    listBtnRect = new Rect(posX + 10f + ToolbarBtn + 6f, tbY, 72f, ToolbarBtn);
                    resetRect = new Rect(posX + 10f + ToolbarBtn + 84f, tbY, width - ToolbarBtn - 100f, ToolbarBtn);
                }
                else
                {
                    resetRect = new Rect(posX + 10f + ToolbarBtn + 6f, tbY, width - ToolbarBtn - ToolbarBtn, ToolbarBtn);
                }
            }

            Rect panelRect = new Rect(posX, posY, width, height);
            DrawPanel(panelRect);

            GUI.Label(
                new Rect(posX + 12f, posY + 8f, width - 24f, 18f),
                _pickerOpen ? "<b>Elegir logro</b>" : "<b>Seguimiento</b>",
                _titleStyle);

            GUI.DrawTexture(
                new Rect(posX + 10f, posY + 28f, width - 20f, 2f),
                _accentBg);

            // The content area starts under the title and the accent line (36 px) and stops 8 px
            // above the toolbar, or 8 px above the bottom edge when there is no toolbar.
            Rect contentRect = new Rect(
                posX + 8f,
                posY + 36f,
                width - 16f,
                height - 36f - toolbarHeight - 8f);

            // _pickerOpen was already forced false earlier when the pause menu is closed, so this
            // second check only guards that rule.
            if (_pickerOpen && pauseMenuOpen)
            {
                DrawPickerInside(contentRect);
            }
            else
            {
                DrawPinnedContent(contentRect, pauseMenuOpen);
            }

            if (pauseMenuOpen)
            {
                bool canPinMore = PinnedAchievements.CanPinMore();
                Color prevColor = GUI.color;
                // Dims the + button when no more pins fit. It stays clickable, so a click can
                // explain the limit in the status line.
                if (!canPinMore && !_pickerOpen)
                {
                    GUI.color = new Color(1f, 1f, 1f, 0.4f);
                }

                string listLabel = _pickerOpen ? "←" : "+";
                // The same button shows "+" to open the picker and "←" to go back from it. Opening
                // resets the scroll and rebuilds the list, so it reflects the current pins.
                if (GUI.Button(closeRect, listLabel, _iconButtonStyle))
                {
                    if (_pickerOpen)
                    {
                        _pickerOpen = false;
                    }
                    else if (canPinMore)
                    {
                        _pickerOpen = true;
                        _pickerScroll = Vector2.zero;
                        RebuildPickerList();
                    }
                    else
                    {
                        ShowStatus("Máximo 3 logros");
                    }
                }

                GUI.color = prevColor;

                if (_pickerOpen)
                {
                    if (GUI.Button(listBtnRect, "Cerrar", _buttonStyle))
                    {
                        _pickerOpen = false;
                    }
                }

                if (GUI.Button(resetRect, "Restablecer posición", _buttonStyle))
                {
                    ResetToAnchor();
                }
            }

            // The status line is drawn just below the panel's bottom edge, outside the panel.
            if (!string.IsNullOrEmpty(_statusMessage) && Time.unscaledTime < _statusExpire)
            {
                GUI.Label(
                    new Rect(posX + 10f, posY + height + 2f, width - 20f, 16f),
                    "<color=#f0c987>" + _statusMessage + "</color>",
                    _hintStyle);
            }
        }

        /// <summary>
        /// Gives a rough panel height: 44 px of chrome, then 40 px for the empty message, or per
        /// block a 26 px header, the goal text plus 8 px (capped at 120), and 8 px of spacing, plus
        /// 40 px for the toolbar when paused. Example: a single block whose goals measure 40 px
        /// gives 44 + 26 + 48 + 8 = 126, or 166 while paused. The caller clamps the result, and the
        /// body's scroll view handles any content that does not fit.
        /// </summary>
        private float EstimateContentHeight(bool pauseMenuOpen, float width)
        {
            float h = 44f;
            if (_pinBlocks.Count == 0)
            {
                h += 40f;
            }
            else
            {
                foreach (PinBlock block in _pinBlocks)
                {
                    h += 26f;
                    Vector2 goalSize = _labelStyle.CalcSize(new GUIContent(block.Goals));
                    h += Mathf.Min(goalSize.y + 8f, 120f);
                    h += 8f;
                }
            }

            if (pauseMenuOpen)
            {
                h += 40f;
            }

            return h;
        }

        /// <summary>
        /// _noDragRects is rebuilt here on every draw, and HandleDragging reads it on the next
        /// event, because this method runs after dragging has been handled.
        /// </summary>
        private void DrawPinnedContent(Rect contentRect, bool pauseMenuOpen)
        {
            _noDragRects.Clear();
            if (_pinBlocks.Count == 0)
            {
                GUI.Label(
                    contentRect,
                    "<color=#cbb892>Ningún logro fijado</color>\n" +
                    "<color=#8f7e5c>Pulsa + para elegir (máx. 3)</color>",
                    _labelStyle);
                return;
            }

            float contentHeight = 4f;
            foreach (PinBlock block in _pinBlocks)
            {
                contentHeight += 26f;
                // Each block is a 26 px header row, the wrapped goals, then 10 px of spacing. This
                // must match the layout loop below, or the scroll range is wrong: the goals are
                // measured at its width, viewRect.width - 4 (viewRect is 16 px narrower).
                contentHeight += _labelStyle.CalcHeight(new GUIContent(block.Goals), contentRect.width - 20f) + 10f;
            }

            // The view is 16 px narrower than the visible area to leave room for a vertical
            // scrollbar. It is never shorter than that area, so content that fits does not scroll.
            Rect viewRect = new Rect(0f, 0f, contentRect.width - 16f, Mathf.Max(contentRect.height, contentHeight));
            // The scrollbar strip only exists when the content overflows, so it is only then added
            // to the areas that must not start a drag.
            if (viewRect.height > contentRect.height)
            {
                _noDragRects.Add(new Rect(contentRect.xMax - 16f, contentRect.y, 16f, contentRect.height));
            }

            _bodyScroll = GUI.BeginScrollView(contentRect, _bodyScroll, viewRect);

            float y = 2f;
            for (int i = 0; i < _pinBlocks.Count; i++)
            {
                PinBlock block = _pinBlocks[i];
                float goalHeight = _labelStyle.CalcHeight(new GUIContent(block.Goals), viewRect.width - 4f);
                Rect rowRect = new Rect(2f, y, viewRect.width - 4f, 24f);
                // Rows alternate between two shades by their index.
                DrawRowBg(rowRect, i % 2 == 0);

                GUI.Label(
                    new Rect(rowRect.x + 6f, rowRect.y + 2f, rowRect.width - UnpinSize - 12f, 20f),
                    block.Header,
                    _labelStyle);

                if (pauseMenuOpen)
                {
                    Rect unpinRect = new Rect(rowRect.xMax - UnpinSize - 2f, rowRect.y + 1f, UnpinSize, UnpinSize);
                    // The button rect is in scroll-view coordinates, but the drag test uses screen
                    // coordinates. The rect is translated by the content origin minus the current
                    // scroll offset.
                    _noDragRects.Add(new Rect(contentRect.x - _bodyScroll.x + unpinRect.x, contentRect.y - _bodyScroll.y + unpinRect.y, UnpinSize, UnpinSize));
                    if (GUI.Button(unpinRect, "×", _unpinButtonStyle))
                    {
                        // The blocks are rebuilt at once so the removed entry disappears now
                        // instead of at the next throttled refresh.
                        PinnedAchievements.Unpin(block.Id);
                        RebuildPinBlocks();
                        ShowStatus("Logro quitado");
                    }
                }

                y += 26f;
                // The goals sit 8 px in from the left edge, below the 26 px header step, followed
                // by 10 px of spacing before the next header.
                GUI.Label(new Rect(8f, y, viewRect.width - 12f, goalHeight), block.Goals, _labelStyle);
                y += goalHeight + 10f;
            }

            GUI.EndScrollView();
        }

        private void DrawPickerInside(Rect contentRect)
        {
            // Each row is a fixed 44 px: a 41 px row background and a 3 px gap. The view height is
            // the row count times 44 plus 4, or the visible height if that is larger.
            const float rowHeight = 44f;
            float contentHeight = Mathf.Max(contentRect.height, _pickerList.Count * rowHeight + 4f);
            Rect viewRect = new Rect(0f, 0f, contentRect.width - 16f, contentHeight);

            _pickerScroll = GUI.BeginScrollView(contentRect, _pickerScroll, viewRect);
            for (int i = 0; i < _pickerList.Count; i++)
            {
                TrackedAchievement tracked = _pickerList[i];
                if (tracked?.Source == null)
                {
                    // A null entry is skipped, but its slot stays empty, because positions come
                    // from the index i.
                    continue;
                }

                Rect row = new Rect(2f, i * rowHeight, viewRect.width - 4f, rowHeight - 3f);
                DrawRowBg(row, i % 2 == 0);

                Sprite icon = AchievementCatalog.GetIcon(tracked.Source);
                DrawSprite(
                    new Rect(row.x + 4f, row.y + 6f, RowIconSize, RowIconSize),
                    icon);

                string title = AchievementCatalog.LocalizeNameForTracker(tracked.Source);
                FormatPickerProgress(tracked, out string statusLine, out bool complete, out bool canPin);

                // The text column starts after the 32 px icon and leaves room on the right for the
                // 54 px "Fijar" button, which is placed 58 px from the row's right edge.
                GUI.Label(
                    new Rect(row.x + 42f, row.y + 3f, row.width - 110f, rowHeight - 6f),
                    "<b><color=#f5ecd7>" + title + "</color></b>\n" + statusLine,
                    _pickerRowStyle);

                if (canPin)
                {
                    if (GUI.Button(new Rect(row.xMax - 58f, row.y + 10f, 54f, 24f), "Fijar", _buttonStyle))
                    {
                        // Pin can refuse, for example when no more pins fit. On success the picker
                        // closes and the pinned view is rebuilt immediately.
                        if (PinnedAchievements.Pin(tracked.Id))
                        {
                            _pickerOpen = false;
                            RebuildPinBlocks();
                            ShowStatus("Logro fijado");
                        }
                        else
                        {
                            ShowStatus("Máximo 3 logros");
                        }
                    }
                }
                else if (complete)
                {
                    GUI.Label(
                        new Rect(row.xMax - 70f, row.y + 12f, 66f, 20f),
                        "<color=#8fca6e>Hecho</color>",
                        _hintStyle);
                }
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Builds the picker's second line. An unlocked achievement shows as completed and can't be
        /// pinned. An achievement with several goals shows a goal count, and an achievement with a
        /// single goal shows an amount. Example: done 3 of totalN 5 gives "3/5  faltan 2". cur 40
        /// of total 100 gives "40 / 100  faltan 60", as formatted by FormatAmount.
        /// </summary>
        private static void FormatPickerProgress(
            TrackedAchievement tracked,
            out string statusLine,
            out bool complete,
            out bool canPin)
        {
            complete = tracked.Source != null && tracked.Source.m_unlocked;
            // Already-pinned entries are normally filtered out by RebuildPickerList. This check
            // also hides the button when a pin is added while the list is open.
            canPin = !complete && !PinnedAchievements.IsPinned(tracked.Id);
            if (complete)
            {
                statusLine = "<color=#8fca6e>Completado</color>";
                return;
            }

            ProgressReader.GetProgress(tracked, out float cur, out float total, out int done, out int totalN);

            if (totalN > 1)
            {
                int left = Mathf.Max(0, totalN - done);
                // If every goal reports done but the achievement is not unlocked yet, the line
                // says it is almost ready instead of showing zero left.
                if (left <= 0)
                {
                    statusLine = "<color=#e8c878>" + done + "/" + totalN + "</color>  <color=#8fca6e>casi listo</color>";
                }
                else
                {
                    statusLine = "<color=#e8c878>" + done + "/" + totalN + "</color>  <color=#c9a27a>faltan " + left + "</color>";
                }
            }
            else if (total > 0.01f)
            {
                float left = Mathf.Max(0f, total - cur);
                // When the remainder is effectively zero, only current and total are shown,
                // without a "faltan" part.
                if (left <= 0.01f)
                {
                    statusLine =
                        "<color=#e8c878>" +
                        ProgressReader.FormatAmount(cur) + " / " + ProgressReader.FormatAmount(total) + "</color>";
                }
                else
                {
                    statusLine =
                        "<color=#e8c878>" +
                        ProgressReader.FormatAmount(cur) + " / " + ProgressReader.FormatAmount(total) + "</color>  " +
                        "<color=#c9a27a>faltan " + ProgressReader.FormatAmount(left) + "</color>";
                }
            }
            else
            {
                statusLine = "<color=#c9a27a>Sin progreso</color>";
            }
        }

        /// <summary>
        /// Lists every enabled achievement that has a source and is not already pinned. Locked
        /// achievements come first, then unlocked ones, and each group is sorted by localized name
        /// with a case-insensitive ordinal comparison. Example: an unlocked "Alpha" sorts after a
        /// locked "Zeta".
        /// </summary>
        private void RebuildPickerList()
        {
            _pickerList.Clear();
            if (!AchievementCatalog.IsReady)
            {
                return;
            }

            foreach (TrackedAchievement tracked in AchievementCatalog.All)
            {
                if (tracked?.Source == null)
                {
                    continue;
                }

                if (ModConfig.IsAchievementDisabled(tracked.Id))
                {
                    continue;
                }

                if (PinnedAchievements.IsPinned(tracked.Id))
                {
                    continue;
                }

                _pickerList.Add(tracked);
            }

            _pickerList.Sort((a, b) =>
            {
                bool unlockedA = a.Source != null && a.Source.m_unlocked;
                bool unlockedB = b.Source != null && b.Source.m_unlocked;
                if (unlockedA != unlockedB)
                {
                    return unlockedA ? 1 : -1;
                }

                string nameA = AchievementCatalog.LocalizeNameForTracker(a.Source);
                string nameB = AchievementCatalog.LocalizeNameForTracker(b.Source);
                return string.Compare(nameA, nameB, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Turns each pinned, still-locked achievement into a PinBlock. The header is the localized
        /// name plus "(done/totalN)" when the progress reader reports any goals. The goals are up
        /// to 8 lines from the progress reader, which also receives the player's position. Unlocked
        /// pins are skipped, so a completed achievement disappears from the panel even while it is
        /// still pinned.
        /// </summary>
        private void RebuildPinBlocks()
        {
            _pinBlocks.Clear();
            _cachedBody = string.Empty;

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            Vector3 playerPos = player.transform.position;
            StringBuilder all = new StringBuilder();

            foreach (TrackedAchievement tracked in PinnedAchievements.GetPinnedTracked())
            {
                if (tracked.Source == null || tracked.Source.m_unlocked)
                {
                    continue;
                }

                ProgressReader.GetProgress(tracked, out float cur, out float target, out int done, out int totalN);
                string title = AchievementCatalog.LocalizeNameForTracker(tracked.Source);
                string header = "<color=#f5ecd7><b>" + title + "</b></color>";
                if (totalN > 0)
                {
                    header += "  <color=#e8c878>(" + done + "/" + totalN + ")</color>";
                }

                ProgressReader.GetIncompleteGoals(tracked, playerPos, _goalBuffer, MaxGoalRowsPerPin);
                // The total incomplete count is compared with the lines actually gathered.
                // Example: 11 incomplete goals with 8 shown adds "…y 3 más".
                int moreCount = ProgressReader.CountIncompleteGoals(tracked);
                StringBuilder goals = new StringBuilder();
                if (_goalBuffer.Count == 0)
                {
                    goals.Append("<color=#8f7e5c>Sin objetivos pendientes</color>");
                }
                else
                {
                    for (int g = 0; g < _goalBuffer.Count; g++)
                    {
                        IncompleteGoal goal = _goalBuffer[g];
                        // A RichLine label is already formatted and is appended as is. Other
                        // labels get a bullet and their own colour.
                        if (goal.RichLine)
                        {
                            goals.Append(goal.Label);
                        }
                        else
                        {
                            goals.Append("<color=#dcc9a0>• ").Append(goal.Label).Append("</color>");
                            // A count is shown only when it says something. A goal with total 1
                            // and current 0 shows only its label, while total 10 and current 3
                            // adds "3/10".
                            if (goal.Total > 1.01f || goal.Current > 0.01f)
                            {
                                goals.Append("  <color=#a8926a>")
                                    .Append(ProgressReader.FormatAmount(goal.Current))
                                    .Append('/')
                                    .Append(ProgressReader.FormatAmount(goal.Total))
                                    .Append("</color>");
                            }
                        }

                        // Newlines go only between goal lines, so the goal text has no trailing
                        // empty line that would inflate its measured height.
                        if (g < _goalBuffer.Count - 1)
                        {
                            goals.Append('\n');
                        }
                    }

                    if (moreCount > _goalBuffer.Count)
                    {
                        goals.Append("\n<color=#8f7e5c>…y " + (moreCount - _goalBuffer.Count) + " más</color>");
                    }
                }

                _pinBlocks.Add(new PinBlock
                {
                    Id = tracked.Id,
                    Header = header,
                    Goals = goals.ToString()
                });

                if (all.Length > 0)
                {
                    all.Append('\n');
                }

                all.Append(header).Append('\n').Append(goals);
            }

            _cachedBody = all.ToString();
        }

        /// <summary>
        /// Shows the message for 2.5 seconds of unscaled time, so it still expires while the game
        /// is paused.
        /// </summary>
        private void ShowStatus(string msg)
        {
            _statusMessage = msg;
            _statusExpire = Time.unscaledTime + 2.5f;
        }

        /// <summary>
        /// Draws three layers: an accent-coloured rectangle 2 px larger on every side that forms
        /// the border, the dark panel box, and a lighter inner box inset by 3 px.
        /// </summary>
        private void DrawPanel(Rect rect)
        {
            GUI.DrawTexture(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), _accentBg);
            GUI.Box(rect, GUIContent.none, _panelStyle);
            GUI.Box(new Rect(rect.x + 3f, rect.y + 3f, rect.width - 6f, rect.height - 6f), GUIContent.none, _innerStyle);
        }

        private void DrawRowBg(Rect row, bool alt)
        {
            GUI.DrawTexture(row, alt ? _rowAltBg : _rowBg);
        }

        /// <summary>
        /// A missing sprite or texture is drawn as a tinted placeholder square, so the row layout
        /// keeps its shape.
        /// </summary>
        private static void DrawSprite(Rect rect, Sprite sprite)
        {
            if (sprite == null || sprite.texture == null)
            {
                Color prev = GUI.color;
                GUI.color = new Color(0.45f, 0.35f, 0.2f, 0.7f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = prev;
                return;
            }

            // textureRect is in pixels within the sprite's texture, which may be an atlas.
            // Dividing by the texture size gives the normalized UVs of just this sprite. Example:
            // a 32x32 sprite at (64, 0) in a 256x256 texture gives UV (0.25, 0, 0.125, 0.125).
            Rect tr = sprite.textureRect;
            Rect uv = new Rect(
                tr.x / sprite.texture.width,
                tr.y / sprite.texture.height,
                tr.width / sprite.texture.width,
                tr.height / sprite.texture.height);

            GUI.DrawTextureWithTexCoords(rect, sprite.texture, uv);
        }

        /// <summary>
        /// Called from OnGUI because Unity only allows GUI.skin to be accessed during OnGUI. The
        /// styles are copies of skin styles with custom backgrounds, and all of them use rich text
        /// so the colour and bold tags in the labels render.
        /// </summary>
        private void EnsureStyles()
        {
            if (_panelStyle != null)
            {
                return;
            }

            _panelBg = MakeTex(new Color(0.12f, 0.10f, 0.08f, 0.94f));
            _innerBg = MakeTex(new Color(0.22f, 0.17f, 0.11f, 0.55f));
            _accentBg = MakeTex(new Color(0.85f, 0.65f, 0.28f, 0.95f));
            _buttonBg = MakeTex(new Color(0.42f, 0.30f, 0.14f, 0.98f));
            _buttonHoverBg = MakeTex(new Color(0.58f, 0.42f, 0.18f, 1f));
            _dangerBg = MakeTex(new Color(0.55f, 0.22f, 0.16f, 0.95f));
            _rowBg = MakeTex(new Color(0.28f, 0.22f, 0.14f, 0.65f));
            _rowAltBg = MakeTex(new Color(0.32f, 0.25f, 0.16f, 0.55f));

            _panelStyle = new GUIStyle(GUI.skin.box)
            {
                normal = { background = _panelBg }
            };

            _innerStyle = new GUIStyle(GUI.skin.box)
            {
                normal = { background = _innerBg }
            };

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperLeft,
                fontSize = 14,
                richText = true,
                fontStyle = FontStyle.Bold
            };

            _titleStyle.normal.textColor = new Color(0.96f, 0.90f, 0.72f, 1f);

            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperLeft,
                fontSize = 12,
                richText = true,
                wordWrap = true
            };

            _labelStyle.normal.textColor = new Color(0.96f, 0.93f, 0.84f, 1f);

            _hintStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleRight,
                fontSize = 11,
                richText = true
            };

            _hintStyle.normal.textColor = new Color(0.85f, 0.75f, 0.55f, 1f);

            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 11,
                alignment = TextAnchor.MiddleCenter,
                richText = true,
                padding = new RectOffset(4, 4, 2, 2),
                normal =
                {
                    background = _buttonBg,
                    textColor = new Color(0.98f, 0.93f, 0.78f)
                },
                hover =
                {
                    background = _buttonHoverBg,
                    textColor = Color.white
                },
                active =
                {
                    background = _buttonHoverBg,
                    textColor = Color.white
                }
            };

            // Copies the button style, including its backgrounds and hover colours, and only
            // enlarges and bolds the text for the single-glyph toolbar button.
            _iconButtonStyle = new GUIStyle(_buttonStyle)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold
            };

            // The hover texture of the unpin button is created here and kept only in that style,
            // not in a field.
            Texture2D dangerHover = MakeTex(new Color(0.72f, 0.30f, 0.20f, 1f));
            _unpinButtonStyle = new GUIStyle(_buttonStyle)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                normal =
                {
                    background = _dangerBg,
                    textColor = new Color(1f, 0.92f, 0.85f)
                },
                hover =
                {
                    background = dangerHover,
                    textColor = Color.white
                },
                active =
                {
                    background = _dangerBg,
                    textColor = Color.white
                }
            };

            _pickerRowStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                fontSize = 11,
                richText = true,
                wordWrap = true
            };

            _pickerRowStyle.normal.textColor = new Color(0.96f, 0.93f, 0.84f, 1f);
        }

        /// <summary>
        /// Builds a 1x1 texture of a single colour that the styles stretch as a background. Apply
        /// uploads the pixel to the GPU. HideAndDontSave keeps the texture out of the hierarchy and
        /// stops it from being unloaded with scene changes.
        /// </summary>
        private static Texture2D MakeTex(Color c)
        {
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        private void HandleDragging(
            bool pauseMenuOpen,
            ref float posX,
            ref float posY,
            float width,
            float height,
            Rect closeRect,
            Rect listBtnRect,
            Rect resetRect)
        {
            // Closing the pause menu in the middle of a drag finishes the drag here, so a moved
            // panel still saves its position.
            if (!pauseMenuOpen)
            {
                if (_dragging)
                {
                    EndDrag(posX, posY, width, height);
                }

                return;
            }

            if (_pickerOpen)
            {
                return;
            }

            Event e = Event.current;
            Rect fullRect = new Rect(posX, posY, width, height);

            // Only a left-button press inside the panel can start a drag. A press on any toolbar
            // button is left alone, so that button receives the click.
            if (e.type == EventType.MouseDown && e.button == 0 && fullRect.Contains(e.mousePosition))
            {
                if (closeRect.width > 1f && closeRect.Contains(e.mousePosition))
                {
                    return;
                }

                if (listBtnRect.width > 1f && listBtnRect.Contains(e.mousePosition))
                {
                    return;
                }

                if (resetRect.width > 1f && resetRect.Contains(e.mousePosition))
                {
                    return;
                }

                // The × buttons and the body's scrollbar are exempt for the same reason.
                if (_noDragRects.Exists(r => r.Contains(e.mousePosition)))
                {
                    return;
                }

                _dragging = true;
                _dragMoved = false;
                // Stores where the cursor grabbed the panel, so the corner follows the mouse
                // without jumping. e.Use marks the event as used, so controls drawn later in this
                // pass do not also react to the press.
                _dragOffset = e.mousePosition - new Vector2(posX, posY);
                e.Use();
            }

            if (_dragging && e.type == EventType.MouseDrag)
            {
                Vector2 next = e.mousePosition - _dragOffset;
                // A move of more than 1 px marks the gesture as a drag; anything smaller stays a
                // click and is not saved in EndDrag.
                if (Vector2.Distance(next, new Vector2(posX, posY)) > 1f)
                {
                    _dragMoved = true;
                }

                posX = next.x;
                posY = next.y;
                ClampPosition(ref posX, ref posY, width, height);
                // The runtime position is updated on every move, so ResolvePosition uses it on the
                // next event while _dragging is true.
                _runtimePosX = posX;
                _runtimePosY = posY;
                _hasRuntimePos = true;
                e.Use();
            }

            if (_dragging && e.type == EventType.MouseUp)
            {
                EndDrag(posX, posY, width, height);
                e.Use();
            }
        }

        /// <summary>
        /// Saves the position as fractions of the screen size, so it follows resolution changes.
        /// Example: posX 480 on a 1920 px wide screen is stored as 0.25. The zero-size checks avoid
        /// dividing by zero.
        /// </summary>
        private void EndDrag(float posX, float posY, float width, float height)
        {
            _dragging = false;
            ClampPosition(ref posX, ref posY, width, height);

            if (!_dragMoved)
            {
                return;
            }

            _runtimePosX = posX;
            _runtimePosY = posY;
            _hasRuntimePos = true;

            ModConfig.IndicatorUseCustomPosition.Value = true;
            ModConfig.IndicatorCustomNormX.Value = Screen.width > 0 ? posX / Screen.width : 0f;
            ModConfig.IndicatorCustomNormY.Value = Screen.height > 0 ? posY / Screen.height : 0f;
            ModConfig.Save();
        }

        /// <summary>
        /// Clears both the saved custom position and the runtime one, so the next ResolvePosition
        /// falls through to the anchor.
        /// </summary>
        private void ResetToAnchor()
        {
            ModConfig.IndicatorUseCustomPosition.Value = false;
            ModConfig.IndicatorCustomNormX.Value = 0f;
            ModConfig.IndicatorCustomNormY.Value = 0f;
            _dragging = false;
            _dragMoved = false;
            _hasRuntimePos = false;
            ModConfig.Save();
        }

        /// <summary>
        /// Picks the top-left corner in this order: the cached runtime position while dragging or
        /// when a custom position is enabled, then the saved fractions, which are converted once
        /// and cached, and finally the configured anchor plus offsets. Every path is clamped to the
        /// screen.
        /// </summary>
        private void ResolvePosition(float width, float height, out float posX, out float posY)
        {
            if (_hasRuntimePos && (_dragging || ModConfig.IndicatorUseCustomPosition.Value))
            {
                posX = _runtimePosX;
                posY = _runtimePosY;
                ClampPosition(ref posX, ref posY, width, height);
                return;
            }

            if (ModConfig.IndicatorUseCustomPosition.Value)
            {
                posX = Mathf.Clamp01(ModConfig.IndicatorCustomNormX.Value) * Screen.width;
                posY = Mathf.Clamp01(ModConfig.IndicatorCustomNormY.Value) * Screen.height;
                ClampPosition(ref posX, ref posY, width, height);
                _runtimePosX = posX;
                _runtimePosY = posY;
                _hasRuntimePos = true;
                return;
            }

            float offX = ModConfig.IndicatorOffsetX.Value;
            float offY = ModConfig.IndicatorOffsetY.Value;
            // A missing anchor counts as below the hotbar. Anchor names are trimmed and compared
            // in lower case, and any unknown name uses the default case.
            string anchor = (ModConfig.IndicatorAnchor.Value ?? "BelowHotbar").Trim().ToLowerInvariant();

            if (anchor == "belowhotbar" || anchor == "hotbar" || anchor == "below_equipment")
            {
                if (TryGetHotkeyBarScreenRect(out Rect hotbarRect))
                {
                    // Centers the panel horizontally under the bar's rect and places its top edge
                    // at the bar's bottom edge, plus the offsets.
                    posX = hotbarRect.x + (hotbarRect.width - width) * 0.5f + offX;
                    posY = hotbarRect.yMax + offY;
                    ClampPosition(ref posX, ref posY, width, height);
                    return;
                }

                // When no bar is found, the bar position is estimated from the screen height.
                // Example: at 1080 px, the bar height is 75.6 and the margin 21.6, so posY is 97.2
                // plus offY.
                float barHeight = Mathf.Clamp(Screen.height * 0.07f, 48f, 96f);
                float hudMargin = Mathf.Clamp(Screen.height * 0.02f, 8f, 40f);
                posX = (Screen.width - width) * 0.5f + offX;
                posY = hudMargin + barHeight + offY;
                ClampPosition(ref posX, ref posY, width, height);
                return;
            }

            switch (anchor)
            {
                // For the corner anchors, the offsets are measured inward from the chosen edges.
                // The right and bottom cases subtract the panel size so the panel's far edge sits
                // at the offset.
                case "topleft":
                    posX = offX;
                    posY = offY;
                    break;
                case "bottomleft":
                    posX = offX;
                    posY = Screen.height - height - offY;
                    break;
                case "bottomright":
                    posX = Screen.width - width - offX;
                    posY = Screen.height - height - offY;
                    break;
                case "topright":
                    posX = Screen.width - width - offX;
                    posY = offY;
                    break;
                default:
                    posX = (Screen.width - width) * 0.5f + offX;
                    posY = Screen.height * 0.1f + offY;
                    break;
            }

            ClampPosition(ref posX, ref posY, width, height);
        }

        /// <summary>
        /// Returns the on-screen rect of the hotbar, or of the HUD's action bar root if no active
        /// bar is found. FindObjectOfType searches the scene on every call. The world corners are
        /// used as screen pixels with a bottom-left origin, and their y values are flipped into
        /// IMGUI's top-left space. Example: with a screen height of 1080, minY 980 and maxY 1040
        /// give top 40 and height 60.
        /// </summary>
        private static bool TryGetHotkeyBarScreenRect(out Rect imguiRect)
        {
            imguiRect = default(Rect);
            try
            {
                RectTransform rt = null;
                HotkeyBar bar = UnityEngine.Object.FindObjectOfType<HotkeyBar>();
                if (bar != null && bar.isActiveAndEnabled)
                {
                    rt = bar.transform as RectTransform ?? bar.GetComponent<RectTransform>();
                }

                if (rt == null && Hud.instance != null && Hud.instance.m_actionBarRoot != null)
                {
                    GameObject actionBarRoot = Hud.instance.m_actionBarRoot;
                    if (actionBarRoot.activeInHierarchy)
                    {
                        rt = actionBarRoot.GetComponent<RectTransform>() ?? actionBarRoot.transform as RectTransform;
                    }
                }

                if (rt == null)
                {
                    return false;
                }

                Vector3[] corners = new Vector3[4];
                rt.GetWorldCorners(corners);

                float minX = corners[0].x;
                float maxX = corners[0].x;
                float minY = corners[0].y;
                float maxY = corners[0].y;
                for (int i = 1; i < 4; i++)
                {
                    minX = Mathf.Min(minX, corners[i].x);
                    maxX = Mathf.Max(maxX, corners[i].x);
                    minY = Mathf.Min(minY, corners[i].y);
                    maxY = Mathf.Max(maxY, corners[i].y);
                }

                float topGui = Screen.height - maxY;
                float bottomGui = Screen.height - minY;
                imguiRect = new Rect(minX, topGui, maxX - minX, bottomGui - topGui);
                // A rect that is too small, 8 px wide or less or 4 px tall or less, is treated as
                // not found, and so is any exception. The caller then uses its fallback position.
                return imguiRect.width > 8f && imguiRect.height > 4f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the panel at least 8 px inside every screen edge. Example: on a 1920 px screen
        /// with a 300 px panel, posX is kept between 8 and 1612. If the panel is larger than the
        /// screen, Max pins it at 8 instead of giving an inverted range.
        /// </summary>
        private static void ClampPosition(ref float posX, ref float posY, float width, float height)
        {
            posX = Mathf.Clamp(posX, 8f, Mathf.Max(8f, Screen.width - width - 8f));
            posY = Mathf.Clamp(posY, 8f, Mathf.Max(8f, Screen.height - height - 8f));
        }

        /// <summary>
        /// Any exception thrown by the game's menu query counts as the menu not being visible.
        /// </summary>
        private static bool IsPauseMenuVisible()
        {
            try
            {
                return Menu.IsVisible();
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Reports whether any full-screen or input-capturing game UI is open: the inventory, the
        /// pause menu unless excluded, text input, the store, the map, or a focused chat. Any
        /// exception counts as nothing being open, so the panel stays visible.
        /// </summary>
        private static bool IsBlockingGameUiVisible(bool excludePauseMenu)
        {
            try
            {
                if (InventoryGui.IsVisible())
                {
                    return true;
                }

                if (!excludePauseMenu && Menu.IsVisible())
                {
                    return true;
                }

                if (TextInput.IsVisible())
                {
                    return true;
                }

                if (StoreGui.IsVisible())
                {
                    return true;
                }

                if (Minimap.IsOpen())
                {
                    return true;
                }

                if (Chat.instance != null && Chat.instance.HasFocus())
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
