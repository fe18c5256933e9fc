/*
 * Builds and drives a two-tab overlay window that lists indexed items with the containers holding
 * them, and known portals with distance, direction and link status. The window is built lazily by
 * Build, which clones looks from the game's inventory GUI, and Close destroys it completely, so
 * every UI field is null while it is closed. New item data arrives through ReplaceIndex, and Tick
 * redraws every two seconds while the window is open. Refresh updates the tab labels and then both
 * columns. Left rows call SelectItem or SelectPortal, which store the selection, set glow markers
 * and redraw, while right rows call ShowOnMap, which closes the window first. The selections, the
 * active tab and the name cache are static, so they survive closing and reopening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PortalLister
{
    // "Finder": a window with its own canvas. Two tabs take the left column:
    // Items (searchable item list - click one and its containers are marked) and
    // Portals (the list from OnPlayerSpawnedPatch - distance / direction /
    // coordinates). Click an entry for the details on the right, with "show on map".
    internal static class ContainerUI
    {
        private enum Tab { Items, Portals }

        /// <summary>
        /// Panel geometry in canvas units that Build derives every position from; for example the
        /// close button at Width - 48 with width 34 ends at 866, which leaves exactly Pad on the
        /// right.
        /// </summary>
        private const float Width = 880f, Height = 600f, Pad = 14f;
        private const float LeftWidth = 340f, RowHeight = 28f;
        /// <summary>
        /// Caps the item rows built per column; the row pool only grows, so this bounds how many
        /// buttons an item search can create (the left column adds one overflow line, the right
        /// column one header).
        /// </summary>
        private const int MaxRows = 300;
        private static readonly Color HighlightColor = new Color(1f, 0.72f, 0.2f, 1f);
        private static readonly Color NormalColor = new Color(0.85f, 0.85f, 0.85f, 1f);

        /// <summary>
        /// The window counts as open only while it exists; Close destroys it and nulls _root, so a
        /// closed window reads false here straight away.
        /// </summary>
        internal static bool IsOpen => _root != null && _root.activeSelf;
        private static GameObject _root;
        private static TMP_InputField _search;
        private static TMP_Text _placeholder;
        private static Button _itemsTab, _portalsTab;
        private static RowList _left, _right;
        /// <summary>
        /// Maps a raw item key to every location holding that item; ReplaceIndex swaps in a whole
        /// new dictionary rather than editing this one.
        /// </summary>
        private static Dictionary<string, List<ItemLocation>> _index = new();
        /// <summary>
        /// Localized names keyed by raw key; nothing shown here ever clears it.
        /// </summary>
        private static readonly Dictionary<string, string> _displayNames = new();
        private static Tab _tab = Tab.Items;
        /// <summary>
        /// Keys into _index and KnownPortals; they are kept across close, so every use re-checks
        /// that the key still exists.
        /// </summary>
        private static string _selectedItem;
        private static string _selectedPortal;
        /// <summary>
        /// Uses unscaled time, so the two-second refresh also runs while the game's time scale is
        /// changed.
        /// </summary>
        private static float _nextRefresh;

        // ===== Public ================================================================

        internal static void ReplaceIndex(Dictionary<string, List<ItemLocation>> newIndex)
        {
            _index = newIndex;
            // A selection that vanished from the new data is dropped and its markers cleared, so
            // no glow stays on containers that no longer hold the item.
            if (_selectedItem != null && !_index.ContainsKey(_selectedItem))
            {
                _selectedItem = null;
                ContainerGlowMarkers.Clear();
            }
            // Keeps the scroll position, because new data can arrive at any time while the user is
            // reading the list.
            if (IsOpen) Refresh(resetScroll: false);
        }

        internal static void Tick()
        {
            // Open: refresh live (distances move around, and the list can fill up).
            if (!IsOpen || Time.unscaledTime < _nextRefresh) return;
            // If opened at t = 10 with no pending refresh, redraws follow at 10, 12, 14 and so on;
            // _nextRefresh is not reset on Open, so the first tick after opening may redraw at
            // once.
            _nextRefresh = Time.unscaledTime + 2f;
            Refresh(resetScroll: false);
        }

        internal static void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        private static void Open()
        {
            // Build fails while the inventory GUI or its parts are missing; nothing opens then,
            // and the next Toggle simply tries again.
            if (!Build()) return;
            Refresh(resetScroll: true);

            // Focuses the search box so typing filters straight away.
            if (_search != null) _search.ActivateInputField();
        }

        internal static void Close()
        {
            if (_root == null) return;
            // Releases keyboard focus from the field before the object holding it goes away.
            if (_search != null) _search.DeactivateInputField();

            // Destroy is deferred to the end of the frame, so the fields are nulled right away;
            // IsOpen then reports closed and the next Open builds a fresh window.
            UnityEngine.Object.Destroy(_root);
            _root = null;
            _search = null; _placeholder = null;
            _portalsTab = null; _itemsTab = null;
            _right = null; _left = null;
        }

        // ===== UI construction =======================================================

        private static bool Build()
        {
            // Already built, so this is a no-op; Open relies on that.
            if (_root != null) return true;

            var inv = InventoryGui.instance;
            // These template parts get cloned below, so without them the window cannot be built.
            if (inv == null || inv.m_stackAllButton == null || inv.m_containerName == null) return false;

            var templateCanvas = inv.GetComponentInParent<Canvas>();
            if (templateCanvas == null) return false;
            // Sorting and scaling are taken from the top-level canvas, because nested canvases
            // inherit theirs from it.
            templateCanvas = templateCanvas.rootCanvas;

            // ----- Canvas --------------------------------------------------------------
            _root = new GameObject("PortalLister_Finder", typeof(RectTransform),
                                   typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorts 50 above the game's GUI canvas so the window draws on top of it.
            canvas.sortingOrder = templateCanvas.sortingOrder + 50;

            var scaler = _root.GetComponent<CanvasScaler>();
            // Copying the full scaler setup makes the window scale like the game UI at any
            // resolution; without a scaler only the plain scale factor is copied.
            if (templateCanvas.TryGetComponent<CanvasScaler>(out var templateScaler))
            {
                scaler.uiScaleMode = templateScaler.uiScaleMode;
                scaler.referenceResolution = templateScaler.referenceResolution;
                scaler.screenMatchMode = templateScaler.screenMatchMode;
                scaler.matchWidthOrHeight = templateScaler.matchWidthOrHeight;
                scaler.scaleFactor = templateScaler.scaleFactor;
                scaler.referencePixelsPerUnit = templateScaler.referencePixelsPerUnit;
            }
            else scaler.scaleFactor = templateCanvas.scaleFactor;

            // ----- Panel ---------------------------------------------------------------
            var panelObj = new GameObject("Panel", typeof(RectTransform));
            var panel = (RectTransform)panelObj.transform;
            panel.SetParent(_root.transform, false);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(Width, Height);
            panel.anchoredPosition = Vector2.zero;
            ValheimShared.UiClone.CopyBackground(inv.m_container, panelObj.AddComponent<Image>());

            var scrollTemplate = inv.m_recipeListScroll;
            var stackButton = inv.m_stackAllButton;

            // Top row: title, the two tabs, close button.
            var title = ValheimShared.UiClone.Text(inv.m_containerName, panel, "Title", "Finder");
            // The top row is laid out left to right: the title spans 14 to 204, the Items tab
            // starts at 214 and the Portals tab at 214 + 180 + 6 = 400.
            ValheimShared.UiClone.Place(title.rectTransform, Pad, Pad, 190f, 36f);
            title.alignment = TextAlignmentOptions.Left;

            _itemsTab = ValheimShared.UiClone.Button(stackButton, panel, "ItemsTab", "Items",
                                     () => SwitchTab(Tab.Items));
            ValheimShared.UiClone.Place(_itemsTab.transform as RectTransform, 214f, Pad, 180f, 34f);

            _portalsTab = ValheimShared.UiClone.Button(stackButton, panel, "PortalsTab", "Portals",
                                     () => SwitchTab(Tab.Portals));
            ValheimShared.UiClone.Place(_portalsTab.transform as RectTransform, 400f, Pad, 180f, 34f);

            var close = ValheimShared.UiClone.Button(stackButton, panel, "Close", "X", Close);
            ValheimShared.UiClone.Place(close.transform as RectTransform, Width - 48f, Pad, 34f, 34f);

            // Second row: search field and clearing the map.
            _search = CloneSearchField(panel);
            // The search field may be missing; Query and the tab code treat a null field as an
            // empty search.
            if (_search != null) ValheimShared.UiClone.Place(_search.transform as RectTransform,
                                                             Pad, 58f, LeftWidth, 34f);

            var clearBtn = ValheimShared.UiClone.Button(stackButton, panel, "ClearHighlight",
                                    "Clear highlight", () => ContainerGlowMarkers.Clear());
            ValheimShared.UiClone.Place(clearBtn.transform as RectTransform, Width - 200f - Pad, 58f, 200f, 34f);

            // ----- Lists ---------------------------------------------------------------
            const float top = 102f;
            // With the constants this gives listHeight = 600 - 102 - 14 = 484, rightX = 14 + 340 +
            // 12 = 366 and rightWidth = 880 - 366 - 14 = 500.
            float listHeight = Height - top - Pad;
            float rightX = Pad + LeftWidth + 12f;
            float rightWidth = Width - rightX - Pad;

            // Each RowList gets the scroll content returned by ScrollArea, plus its ScrollRect for
            // resetting the position and the stack button as the row template.
            _left = new RowList(ValheimShared.UiClone.ScrollArea(panel, "Left",
                                                                 Pad, top, LeftWidth, listHeight, scrollTemplate,
                                                                 out var scrollLeft),
                                scrollLeft, stackButton);
            _right = new RowList(ValheimShared.UiClone.ScrollArea(panel, "Right",
                                                                  rightX, top, rightWidth, listHeight, scrollTemplate,
                                                                  out var scrollRight),
                                 scrollRight, stackButton);

            return true;
        }

        // Search field cloned from the game's text input (or the chat) with its events
        // reset; the placeholder is kept to be retargeted on tab switches.
        private static TMP_InputField CloneSearchField(Transform parent)
        {
            // Prefers the game's text input dialog and falls back to the chat input; both only
            // serve as a visual template.
            TMP_InputField templateInput = TextInput.instance != null ? TextInput.instance.m_inputField : null;
            if (templateInput == null && Chat.instance != null)
                templateInput = Chat.instance.m_input;
            if (templateInput == null)
            {
                PortalListerPlugin.WriteLog("Finder: no input field to clone - search disabled.");
                return null;
            }

            var clone = UnityEngine.Object.Instantiate(templateInput.gameObject, parent, false);
            clone.name = "Search";
            clone.SetActive(true);
            ValheimShared.UiClone.IgnoreLayout(clone);
            // Strips any Localize components from the clone at once rather than at frame end, so
            // they are gone before the field is configured.
            foreach (var localize in clone.GetComponentsInChildren<Localize>(true))
                UnityEngine.Object.DestroyImmediate(localize);

            var input = clone.GetComponent<TMP_InputField>();
            // Fresh event objects drop every listener copied from the template, so typing here
            // cannot trigger the original dialog's or the chat's handlers.
            input.onValueChanged = new TMP_InputField.OnChangeEvent();
            input.onEndEdit = new TMP_InputField.SubmitEvent();
            input.onSubmit = new TMP_InputField.SubmitEvent();
            input.onSelect = new TMP_InputField.SelectionEvent();
            input.onDeselect = new TMP_InputField.SelectionEvent();
            if (input is GUIFramework.GuiInputField guiInput)
                guiInput.OnInputSubmit = new GUIFramework.OnInputSubmitEvent();
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.characterLimit = 40;
            input.text = "";
            _placeholder = input.placeholder as TMP_Text;
            // Each keystroke re-filters only the left column and scrolls it to the top; the right
            // column keeps its selection.
            input.onValueChanged.AddListener(_ => RefreshLeft(resetScroll: true));
            return input;
        }

        // ===== Refresh ===============================================================

        private static void SwitchTab(Tab tab)
        {
            _tab = tab;
            // Clears the query without firing onValueChanged, so Refresh below does the only
            // redraw.
            if (_search != null) _search.SetTextWithoutNotify("");
            Refresh(resetScroll: true);
        }

        private static void Refresh(bool resetScroll)
        {
            // The Items count is the number of distinct item keys, not the sum of their stacks.
            SetTab(_itemsTab, $"Items ({_index.Count})", _tab == Tab.Items);
            SetTab(_portalsTab, $"Portals ({OnPlayerSpawnedPatch.KnownPortals.Count})", _tab == Tab.Portals);
            if (_placeholder != null) _placeholder.text = _tab == Tab.Items ? "Search items..." : "Search portals...";

            RefreshLeft(resetScroll);
            RefreshRight(resetScroll);
        }

        private static void SetTab(Button b, string text, bool active)
        {
            ValheimShared.UiClone.SetLabel(b.gameObject, text);
            var label = ValheimShared.UiClone.LabelOf(b.gameObject);
            if (label == null) return;
            label.color = active ? HighlightColor : NormalColor;
            label.fontStyle = active ? FontStyles.Bold : FontStyles.Normal;
        }

        /// <summary>
        /// Empty when no input field could be cloned, in which case everything matches.
        /// </summary>
        private static string Query => _search != null ? _search.text.Trim() : "";

        private static void RefreshLeft(bool resetScroll)
        {
            var rows = new List<Row>();
            string q = Query;

            if (_tab == Tab.Items)
            {
                // Filters and sorts on the localized name, case-insensitively, so "bron" matches
                // "Bronze" even when the raw key reads differently.
                var matching = _index.Keys
                    .Select(k => (raw: k, name: Display(k)))
                    .Where(t => q.Length == 0 || t.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(t => t.name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (var (raw, name) in matching.Take(MaxRows))
                {
                    // Total across all containers, e.g. stacks of 20 and 5 show "(25)".
                    int total = _index[raw].Sum(l => l.stack);
                    rows.Add(new Row($"{name} ({total})", highlighted: raw == _selectedItem,
                                     onClick: () => SelectItem(raw)));
                }
                // The overflow line has no click handler, so it acts only as a hint.
                if (matching.Count > MaxRows)
                    rows.Add(new Row($"... {matching.Count - MaxRows} more - refine the search"));
                // Tells apart "no data at all" from "the filter removed everything".
                if (matching.Count == 0)
                    rows.Add(new Row(_index.Count == 0 ? "No data from the server yet." : "Nothing matches."));
            }
            else
            {
                // Without a local player this is the world origin, so distances are then measured
                // from (0, 0, 0).
                Vector3 me = PlayerPos();
                var portals = OnPlayerSpawnedPatch.KnownPortals
                    .Select(kv => (key: kv.Key, name: PortalName(kv.Value.tag), pos: kv.Value.pos))
                    .Where(p => q.Length == 0 || p.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Portal rows are not capped by MaxRows, unlike item rows.
                foreach (var p in portals)
                {
                    string key = p.key;
                    // F0 rounds to whole meters, e.g. 152.6 shows "153m".
                    rows.Add(new Row($"{p.name} - {Vector3.Distance(me, p.pos):F0}m",
                                     highlighted: key == _selectedPortal,
                                     onClick: () => SelectPortal(key)));
                }
                if (portals.Count == 0)
                    rows.Add(new Row("Nothing matches."));
            }
            _left.Show(rows, resetScroll);
        }

        private static void RefreshRight(bool resetScroll)
        {
            var rows = new List<Row>();
            Vector3 me = PlayerPos();

            if (_tab == Tab.Items)
            {
                // The selection may be stale after new data, so TryGetValue guards the lookup
                // instead of indexing directly.
                if (_selectedItem == null || !_index.TryGetValue(_selectedItem, out var locs))
                {
                    rows.Add(new Row("Pick an item on the left."));
                }
                else
                {
                    rows.Add(new Row($"{Display(_selectedItem)} - click a line to see it on the map", highlighted: true));
                    // Nearest containers come first, and at most MaxRows of them follow the header
                    // line.
                    foreach (var loc in locs.OrderBy(l => Vector3.Distance(me, l.pos)).Take(MaxRows))
                    {
                        Vector3 pos = loc.pos;
                        // The level tag appears only for quality above 1, so ordinary items stay
                        // short.
                        string q = loc.quality > 1 ? $" [lvl {loc.quality}]" : "";
                        rows.Add(new Row(
                            $"x{loc.stack}{q}  {Display(loc.containerLabel)}  " +
                            $"{Vector3.Distance(me, pos):F0}m {Direction(me, pos)}{NearestPortal(pos)}",
                            onClick: () => ShowOnMap(pos)));
                    }
                }
            }
            else
            {
                if (_selectedPortal == null || !OnPlayerSpawnedPatch.KnownPortals.TryGetValue(_selectedPortal, out var portal))
                {
                    rows.Add(new Row("Pick a portal on the left."));
                }
                else
                {
                    Vector3 pos = portal.pos;
                    // The count includes the selected portal itself, so it is at least 1: 2 means
                    // exactly one partner, and 3 or more is reported as ambiguous.
                    int sameName = OnPlayerSpawnedPatch.KnownPortals.Values.Count(x => x.tag == portal.tag);
                    rows.Add(new Row(PortalName(portal.tag), highlighted: true));
                    rows.Add(new Row($"Distance: {Vector3.Distance(me, pos):F0}m, direction {Direction(me, pos)}"));
                    rows.Add(new Row($"Coordinates: {pos.x:F0}, {pos.z:F0} (height {pos.y:F0})"));
                    rows.Add(new Row(sameName == 2 ? "Linked: one other portal has this name"
                                   : sameName == 1 ? "Not linked: no other portal has this name"
                                   : $"Ambiguous: {sameName} portals share this name"));
                    rows.Add(new Row("> Show on map", onClick: () => ShowOnMap(pos)));
                }
            }
            _right.Show(rows, resetScroll);
        }

        // ===== Actions =============================================================

        private static void SelectItem(string raw)
        {
            _selectedItem = raw;
            // Marks every container of the item at once; the right column then starts at the top
            // for the new item.
            ContainerGlowMarkers.ShowFor(_index[raw]);
            RefreshLeft(resetScroll: false);
            RefreshRight(resetScroll: true);
        }

        private static void SelectPortal(string key)
        {
            _selectedPortal = key;
            if (OnPlayerSpawnedPatch.KnownPortals.TryGetValue(key, out var p))
                ContainerGlowMarkers.ShowFor(new List<ItemLocation> { new ItemLocation { pos = p.pos } });
            RefreshLeft(resetScroll: false);
            RefreshRight(resetScroll: true);
        }

        // Closing the panel as well - otherwise it blocks the map.
        private static void ShowOnMap(Vector3 pos)
        {
            // Closes first so the window does not cover the map that is then shown.
            Close();
            if (Minimap.instance != null) Minimap.instance.ShowPointOnMap(pos);
        }

        // ===== Helpers =============================================================

        private static Vector3 PlayerPos()
            => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

        private static string PortalName(string tag)
            => string.IsNullOrEmpty(tag) ? "(unnamed)" : tag;

        private static string Direction(Vector3 from, Vector3 to)
        {
            var d = to - from;
            // Only horizontal distance counts; within 2 m (compared squared, so 4) there is no
            // useful bearing.
            if (new Vector2(d.x, d.z).sqrMagnitude < 2f * 2f) return "(here)";
            // Atan2(x, z) measures clockwise from +z toward +x, read as N and E here; Repeat maps
            // -90 to 270, for example.
            float deg = Mathf.Repeat(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 360f);
            string[] n = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Rounds to the nearest 45° sector: 45° gives index 1 (NE), and 350° gives round(7.78)
            // = 8, which % 8 wraps back to N.
            return n[Mathf.RoundToInt(deg / 45f) % 8];
        }

        // Nearest portal name for the item lines - " | portal X 123m" - the most useful
        // landmark when a raw container position says nothing.
        private static string NearestPortal(Vector3 pos)
        {
            var portals = OnPlayerSpawnedPatch.KnownPortals;
            // With no portals the suffix is empty, so item lines simply end after the direction.
            if (portals.Count == 0) return "";
            var best = portals.Values
                .Select(p => (tag: p.tag, dist: Vector3.Distance(pos, p.pos)))
                .OrderBy(t => t.dist)
                .First();
            // For example, the nearest portal "home" 87.4 m from the container adds "  | portal
            // home 87m".
            return $"  | portal {PortalName(best.tag)} {best.dist:F0}m";
        }

        // Raw names are resolved through Localization and cached.
        private static string Display(string rawKey)
        {
            // An empty key returns "" and is never cached.
            if (string.IsNullOrEmpty(rawKey)) return "";
            if (_displayNames.TryGetValue(rawKey, out var cached)) return cached;

            string result;
            // Falls back to the raw key when Localization is missing or throws; the fallback is
            // cached too, so a key looked up before Localization exists stays raw for the rest of
            // the session.
            try { result = Localization.instance != null ? Localization.instance.Localize(rawKey) : rawKey; }
            catch { result = rawKey; }
            _displayNames[rawKey] = result;
            return result;
        }

        // Right-hand column + left-hand list: button rows in a scroll content, reused
        // from a pool instead of clones being destroyed and recreated on every refresh.
        private readonly struct Row
        {
            /// <summary>
            /// A null OnClick leaves the row inert, as used for headers and hints.
            /// </summary>
            public readonly string Text;
            public readonly bool Highlighted;
            public readonly UnityAction OnClick;
            public Row(string text, bool highlighted = false, UnityAction onClick = null)
                => (Text, Highlighted, OnClick) = (text, highlighted, onClick);
        }

        private sealed class RowList
        {
            private readonly RectTransform _content;
            private readonly ScrollRect _scroll;
            private readonly Button _template;
            /// <summary>
            /// Buttons and their labels are built once and reused; they are only destroyed along
            /// with the whole window.
            /// </summary>
            private readonly List<(Button btn, TMP_Text label)> _pool = new();

            internal RowList(RectTransform content, ScrollRect scroll, Button template)
            {
                _content = content;
                _scroll = scroll;
                _template = template;
            }

            internal void Show(List<Row> rows, bool resetScroll)
            {
                // The pool only grows, to the largest row count shown so far.
                while (_pool.Count < rows.Count)
                {
                    var btn = ValheimShared.UiClone.Button(_template, _content, "Row", "", null);
                    var le = btn.GetComponent<LayoutElement>();
                    // The cloned button must take part in layout for the content to stack rows at
                    // RowHeight.
                    le.ignoreLayout = false;
                    le.minHeight = le.preferredHeight = RowHeight;
                    var label = ValheimShared.UiClone.LabelOf(btn.gameObject);
                    if (label != null)
                    {
                        label.alignment = TextAlignmentOptions.Left;
                        label.margin = new Vector4(10f, 0f, 6f, 0f);
                        // Long names shrink down to size 10 and are then cut with an ellipsis,
                        // never wrapped, so every row keeps its fixed height.
                        label.enableAutoSizing = true;
                        label.fontSizeMin = 10f;
                        label.fontSizeMax = 17f;
                        label.textWrappingMode = TextWrappingModes.NoWrap;
                        label.overflowMode = TextOverflowModes.Ellipsis;
                    }
                    _pool.Add((btn, label));
                }

                for (int i = 0; i < _pool.Count; i++)
                {
                    var (btn, label) = _pool[i];
                    bool used = i < rows.Count;
                    // Surplus buttons are hidden, not destroyed, so a later longer list can reuse
                    // them.
                    btn.gameObject.SetActive(used);
                    if (!used) continue;

                    var row = rows[i];
                    if (label != null)
                    {
                        label.text = row.Text;
                        label.color = row.Highlighted ? HighlightColor : NormalColor;
                        label.fontStyle = row.Highlighted ? FontStyles.Bold : FontStyles.Normal;
                    }
                    // Pooled buttons still hold the previous row's action; without this a click
                    // would also fire old handlers.
                    btn.onClick.RemoveAllListeners();
                    if (row.OnClick != null) btn.onClick.AddListener(row.OnClick);
                }

                // 1 is the top of a vertical ScrollRect.
                if (resetScroll) _scroll.verticalNormalizedPosition = 1f;
            }
        }
    }
}
