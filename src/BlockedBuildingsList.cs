/*
 * Builds and keeps up to date a scrollable list of blocked buildings inside the game's City
 * overlay panel. Open creates the column and the component, and Build adds the scroll window,
 * empty notice and footer, then runs a first Refresh. Every 0.2 s of unscaled time, Update calls
 * Refresh. Refresh runs Collect over the city's buildings and outposts, reuses one Entry per
 * still-blocked building, destroys rows whose building dropped out, relinks explicit navigation
 * and sizes the window to what AvailableHeight allows. LateUpdate shifts the overlay frame to stay
 * between the edges AvailableHeight recorded, and OnDisable undoes that shift. Choosing a row
 * calls Jump, which rechecks the building before moving the camera and then inspects or highlights
 * it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ProductionBottlenecks
{
    /// <summary>Overlay that lists buildings whose production is blocked.</summary>
    sealed class BlockedBuildingsList : MonoBehaviour
    {
        /// <summary>
        /// Per-building row state: the UI pieces are created once in AddRow, and the texts are
        /// recomputed by Collect on every pass; Refresh writes them to the labels only when they
        /// differ.
        /// </summary>
        private sealed class Entry
        {
            public BuildingCity Building;
            public Button Button;
            public TextMeshProUGUI Text;
            public TextMeshProUGUI Detail;
            public TextMeshProUGUI Badge;
            public string StatusIcon;
            public Image Icon;
            /// <summary>
            /// Cleared at the start of every Refresh and set by Collect; rows still false after
            /// Collect are destroyed, and a true value stops an entry from being appended to
            /// nextRows twice in one pass.
            /// </summary>
            public bool Present;
            public string Title;
            public string Reason;
        }

        // Building -> live row. A building keeps its button and layout position as long as it
        // remains blocked; repeated refreshes must not rebuild the panel.
        private readonly Dictionary<BuildingCity, Entry> entries = new Dictionary<BuildingCity, Entry>();
        /// <summary>
        /// Counts every collected building per title, including healthy and filtered ones, because
        /// counting happens before the diagnosis check; a count above 1 makes Refresh append
        /// coordinates to that title.
        /// </summary>
        private readonly Dictionary<string, int> titleCounts = new Dictionary<string, int>();
        /// <summary>
        /// Buildings already visited in the current pass, so a building returned twice, or by both
        /// GetBuildings and GetOutposts, is processed once.
        /// </summary>
        private readonly HashSet<BuildingCity> seen = new HashSet<BuildingCity>();
        /// <summary>
        /// rows is last pass's display order and matches the sibling order under content; nextRows
        /// is filled by Collect and then swapped in.
        /// </summary>
        private List<Entry> rows = new List<Entry>();
        private List<Entry> nextRows = new List<Entry>();
        private readonly List<Graphic> hudGraphics = new List<Graphic>();
        /// <summary>
        /// Reused buffer for GetWorldCorners, where index 0 is bottom-left and index 2 is
        /// top-right.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Reflection accessor for the OverlayManager's private cancelButtonPrompt object, which
        /// Build switches on.
        /// </summary>
        private static readonly AccessTools.FieldRef<OverlayManager, GameObject> CancelPrompt =
            AccessTools.FieldRefAccess<OverlayManager, GameObject>("cancelButtonPrompt");
        /// <summary>
        /// Row pitch is RowHeight + Gap = 80 units; RevealSelection, SetOffset and Refresh compute
        /// row positions from these constants, so the content layout's spacing and row heights must
        /// keep matching them.
        /// </summary>
        private const float RowHeight = 74f;
        private const float Gap = 6f;
        private const float BackWidth = 230f, BackHeight = 38f;
        private ScrollRect scroll;
        private RectTransform content;
        private RectTransform viewport;
        private LayoutElement windowSize;
        private Transform resourceBar;
        private RectTransform panel, frame, title;
        /// <summary>
        /// lowerEdge and upperEdge are screen-pixel limits written by AvailableHeight; appliedShift
        /// is the canvas-unit offset LateUpdate has currently added to frame, so it can be measured
        /// around and undone.
        /// </summary>
        private float lowerEdge, upperEdge, appliedShift;
        /// <summary>
        /// Null for screen-space overlay canvases, as RectTransformUtility expects; set in
        /// AvailableHeight and read by LateUpdate.
        /// </summary>
        private Camera uiCamera;
        private Button back;
        private TextMeshProUGUI visitHint;
        private TextMeshProUGUI emptyNotice;
        private GameObject empty;
        private BottleneckSettings settings;
        private bool hasFilteredWarnings;
        private TextMeshProUGUI promptStyle;
        /// <summary>
        /// Last selection seen by Update, so RevealSelection runs only when the selection changes.
        /// </summary>
        private GameObject lastSelection;
        private float nextRefresh;

        // Builds the "Back" button styled after the game's Cancel button and returns it so it
        // can be focus-linked.
        private static Button AddBack(Transform footer)
        {
            // Either lookup can yield null; AddButton then falls back to the overlay element
            // button style and the font size is left unchanged.
            var sample = Resources.Load<GameObject>("UI/OverlayMessage")?.transform.Find("Buttons/Cancel")?.GetComponent<Button>();
            var back = AddButton(footer, "Back", BackHeight, () => OverlayManager.Instance.Cancel(true), sample);
            var text = back.GetComponentInChildren<TextMeshProUGUI>();
            // Match the font size of the game's Cancel button.
            var source = sample != null ? sample.GetComponentInChildren<TMP_Text>(true) : null;
            if (source != null) text.fontSize = source.fontSize;
            text.enableWordWrapping = false;
            var layout = back.GetComponent<LayoutElement>();
            // Fixed width; flexibleWidth 0 leaves the remaining footer width to the visit hint.
            layout.minWidth = layout.preferredWidth = BackWidth;
            layout.flexibleWidth = 0f;
            return back;
        }

        // Builds a SteppedButton styled after the game's overlay button, or after the given style.
        private static Button AddButton(Transform parent, string title, float height,
            UnityAction action, Button style = null, Color32? fillTint = null)
        {
            // The default style is read from a loaded prefab; its target graphic is cast to Image
            // at the next step, so any style passed in must use an Image target.
            if (style == null) style = Resources.Load<GameObject>("UI/OverlayElementButton").GetComponentInChildren<Button>(true);
            var label = style.GetComponentInChildren<TextMeshProUGUI>(true);
            var option = new GameObject(title, typeof(RectTransform), typeof(Image),
                typeof(SteppedButton), typeof(LayoutElement));
            option.transform.SetParent(parent, false);
            var image = option.GetComponent<Image>();
            var target = (Image)style.targetGraphic;
            image.sprite = target.sprite;
            image.type = target.type;
            image.color = fillTint.HasValue ? (Color)fillTint.Value : target.color;
            image.pixelsPerUnitMultiplier = target.pixelsPerUnitMultiplier;
            var button = option.GetComponent<SteppedButton>();
            button.targetGraphic = image;
            button.colors = style.colors;
            button.transition = style.transition;
            var states = style.spriteState;
            // Uses the selected sprite for hover as well, so mouse hover and gamepad selection
            // show the same sprite.
            if (states.selectedSprite != null) states.highlightedSprite = states.selectedSprite;
            button.spriteState = states;
            // The edge flag is true when the row is tinted, when the transition is not sprite
            // swap, or when no selected sprite exists.
            button.SetUpEdge(image, fillTint != null || button.transition != Selectable.Transition.SpriteSwap
                || states.selectedSprite == null);

            var caption = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            var captionRect = caption.rectTransform;
            captionRect.SetParent(option.transform, false);
            captionRect.anchorMin = Vector2.zero;
            captionRect.anchorMax = Vector2.one;
            // Gives the caption 8 units of horizontal padding inside the button.
            captionRect.offsetMin = new Vector2(8f, 0f);
            captionRect.offsetMax = new Vector2(-8f, 0f);
            caption.font = label.font;
            caption.fontSharedMaterial = label.fontSharedMaterial;
            caption.spriteAsset = label.spriteAsset;
            caption.color = label.color;
            caption.alignment = TextAlignmentOptions.Center;
            caption.fontSize = 28f;
            caption.text = title;
            // The caption ignores raycasts, so clicks land on the button's Image.
            caption.raycastTarget = false;

            var layout = option.GetComponent<LayoutElement>();
            layout.minHeight = layout.preferredHeight = height;
            layout.preferredWidth = 300f;
            layout.flexibleWidth = 1f;
            ((RectTransform)option.transform).sizeDelta = new Vector2(300f, height);

            // Automatic navigation is only a starting point; Refresh replaces it with explicit
            // links for rows and Back.
            button.onClick.AddListener(action);
            var navigation = button.navigation;
            navigation.mode = Navigation.Mode.Automatic;
            button.navigation = navigation;
            option.SetActive(true);
            return button;
        }

        /// <summary>The button added to the City overlay that opens this list.</summary>
        internal static GameObject AddLauncher(Transform panel, UnityAction open) =>
            AddButton(panel, "Blocked Buildings", 42f, open).gameObject;

        /// <summary>
        /// Creates a 440-unit column under panel whose ContentSizeFitter makes its height follow
        /// its children. settings is assigned before Build because Build's first Refresh reads
        /// settings.RowAction and settings.Includes.
        /// </summary>
        internal static void Open(Transform panel, BottleneckSettings settings)
        {
            var list = new GameObject("Blocked buildings list",
                typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement), typeof(ContentSizeFitter));
            list.transform.SetParent(panel, false);
            var layout = list.GetComponent<VerticalLayoutGroup>();
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = Gap;
            var size = list.GetComponent<LayoutElement>();
            size.minWidth = size.preferredWidth = 440f;
            ((RectTransform)list.transform).sizeDelta = new Vector2(440f, 0f);
            list.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var component = list.AddComponent<BlockedBuildingsList>();
            component.settings = settings;
            component.Build();
        }

        private void Build()
        {
            var windowObject = new GameObject("Building rows", typeof(RectTransform), typeof(ScrollRect), typeof(LayoutElement));
            windowObject.transform.SetParent(transform, false);
            windowSize = windowObject.GetComponent<LayoutElement>();
            scroll = windowObject.GetComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.inertia = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // One wheel notch scrolls exactly one row pitch of 80 units.
            scroll.scrollSensitivity = RowHeight + Gap;

            viewport = NewRect("Viewport", windowObject.transform);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = viewport.offsetMax = Vector2.zero;
            // The transparent Image gives the viewport a raycast surface, so wheel and drag reach
            // the ScrollRect over gaps between rows; RectMask2D clips rows outside it.
            viewport.gameObject.AddComponent<Image>().color = Color.clear;
            viewport.gameObject.AddComponent<RectMask2D>();
            scroll.viewport = viewport;

            content = NewRect("Content", viewport);
            // Content is stretched across the top with its pivot at the top, so anchoredPosition.y
            // is the downward scroll offset in units that RevealSelection and SetOffset use. Its
            // height is set by Refresh.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = content.pivot = Vector2.one;
            content.sizeDelta = content.anchoredPosition = Vector2.zero;
            var rowsLayout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            rowsLayout.spacing = Gap;
            rowsLayout.childControlWidth = rowsLayout.childControlHeight = rowsLayout.childForceExpandWidth = true;
            rowsLayout.childForceExpandHeight = false;
            scroll.content = content;

            // Copies the first vertical scrollbar found under the OverlayManager as a template,
            // with its listeners and navigation removed so it adds no extra actions or focus stop.
            // If none exists, the list scrolls without a bar and Refresh leaves the viewport
            // uninset.
            foreach (var source in OverlayManager.Instance.GetComponentsInChildren<Scrollbar>(true))
                if (source.direction == Scrollbar.Direction.BottomToTop ||
                    source.direction == Scrollbar.Direction.TopToBottom)
                {
                    var bar = Instantiate(source, windowObject.transform);
                    bar.name = "Scroll bar";
                    bar.onValueChanged = new Scrollbar.ScrollEvent();
                    bar.navigation = new Navigation { mode = Navigation.Mode.None };
                    bar.direction = Scrollbar.Direction.BottomToTop;
                    var barRect = (RectTransform)bar.transform;
                    barRect.anchorMin = new Vector2(1f, 0f);
                    barRect.anchorMax = Vector2.one;
                    barRect.pivot = new Vector2(1f, 0.5f);
                    barRect.sizeDelta = new Vector2(20f, 0f);
                    barRect.anchoredPosition = Vector2.zero;
                    scroll.verticalScrollbar = bar;
                    break;
                }

            empty = Instantiate(Resources.Load<GameObject>("UI/OverlayElementText"), transform);
            emptyNotice = empty.GetComponentInChildren<TextMeshProUGUI>(true);
            emptyNotice.raycastTarget = false;

            var buttons = NewRect("Footer", transform);
            var buttonsLayout = buttons.gameObject.AddComponent<HorizontalLayoutGroup>();
            buttonsLayout.childControlHeight = buttonsLayout.childControlWidth = true;
            buttonsLayout.childForceExpandWidth = false;
            buttonsLayout.spacing = Gap;
            back = AddBack(buttons);
            // Back's caption serves as the style source for the visit hint and for status icons
            // built in Collect.
            promptStyle = back.GetComponentInChildren<TextMeshProUGUI>(true);
            visitHint = Instantiate(promptStyle, buttons);
            visitHint.name = "Visit hint";
            // Placed first so the hint sits left of Back and takes the leftover width through
            // flexibleWidth.
            visitHint.transform.SetAsFirstSibling();
            visitHint.alignment = TextAlignmentOptions.MidlineLeft;
            visitHint.margin = new Vector4(8f, 0f, 0f, 0f);
            visitHint.enableAutoSizing = true;
            visitHint.fontSizeMin = 17f;
            visitHint.fontSizeMax = 24f;
            visitHint.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // May stay null when no header or resource panel is found; AvailableHeight then uses
            // only the safe area.
            resourceBar = UnityEngine.Object.FindObjectOfType<UIHeader>()?.transform.Find("PanelResources");
            panel = (RectTransform)transform.parent;
            while (panel != null && panel.name != "Panel") panel = panel.parent as RectTransform;
            frame = panel?.parent as RectTransform;
            title = frame?.Find("HeaderContainer/Header") as RectTransform;
            CancelPrompt(OverlayManager.Instance)?.SetActive(true);
            // opening: true forces an initial selection: the first row, or Back when the list is
            // empty.
            Refresh(opening: true);
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Lays out a tinted row: a 50-unit icon centered 35 units from the left, the title across
        /// the upper half from x = 70, the status badge in the lower half from x = 70 to 98, and
        /// the reason in the lower half from x = 104. The click handler captures the building
        /// itself, not a row index, so compaction cannot redirect it.
        /// </summary>
        private Entry AddRow(BuildingCity building)
        {
            var entry = new Entry { Building = building };
            entry.Button = AddButton(content, "Building " + building.GetInstanceID(),
                RowHeight, () => Jump(building), null, new Color32(192, 130, 114, 255));
            entry.Text = entry.Button.GetComponentInChildren<TextMeshProUGUI>(true);
            PlaceLine(entry.Text, 70f, -12f, 0.5f, 1f, 29f);
            // Detail and Badge are cloned from the already-styled title and then repositioned, so
            // they share its font and material.
            entry.Detail = Instantiate(entry.Text, entry.Button.transform);
            entry.Detail.name = "Reason";
            PlaceLine(entry.Detail, 104f, -12f, 0f, 0.5f, 26f);
            entry.Badge = Instantiate(entry.Detail, entry.Button.transform);
            entry.Badge.name = "Status icon";
            var badgeRect = entry.Badge.rectTransform;
            badgeRect.anchorMin = new Vector2(0f, 0f);
            badgeRect.anchorMax = new Vector2(0f, 0.5f);
            badgeRect.offsetMin = new Vector2(70f, 3f);
            badgeRect.offsetMax = new Vector2(98f, 0f);
            entry.Badge.alignment = TextAlignmentOptions.Center;
            entry.Badge.enableAutoSizing = false;
            entry.Badge.fontSize = 25f;
            var iconObject = new GameObject("Building icon", typeof(RectTransform), typeof(Image));
            entry.Icon = iconObject.GetComponent<Image>();
            var iconRect = entry.Icon.rectTransform;
            iconRect.SetParent(entry.Button.transform, false);
            iconRect.anchorMax = iconRect.anchorMin = new Vector2(0f, 0.5f);
            iconRect.anchoredPosition = new Vector2(35f, 0f);
            iconRect.sizeDelta = new Vector2(50f, RowHeight - 20f);
            entry.Icon.raycastTarget = false;
            entry.Icon.preserveAspect = true;
            return entry;
        }

        /// <summary>
        /// Stretches a single-line, auto-sized caption between the given vertical anchors. A 3-unit
        /// inset is applied only at the row's outer edges: for the top half (0.5 to 1) the bottom
        /// offset is 0 and the top offset is -3.
        /// </summary>
        private static void PlaceLine(TextMeshProUGUI caption, float left, float right,
            float bottom, float top, float size)
        {
            caption.alignment = TextAlignmentOptions.MidlineLeft;
            caption.enableWordWrapping = false;
            caption.overflowMode = TextOverflowModes.Ellipsis;
            caption.enableAutoSizing = true;
            caption.fontSizeMin = 17f;
            caption.fontSizeMax = size;
            var rect = caption.rectTransform;
            rect.anchorMin = new Vector2(0f, bottom);
            rect.anchorMax = new Vector2(1f, top);
            rect.offsetMin = new Vector2(left, bottom > 0f ? 0 : 3);
            rect.offsetMax = new Vector2(right, top < 1f ? 0 : -3);
        }

        /// <summary>
        /// Refresh is throttled by nextRefresh, but selection is checked every frame so keyboard
        /// and gamepad moves scroll promptly.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime >= nextRefresh) Refresh(opening: false);
            var current = EventSystem.current?.currentSelectedGameObject;
            if (current != lastSelection) RevealSelection(current);
        }

        private void RevealSelection(GameObject current)
        {
            lastSelection = current;
            // Acts only on rows under content and only while scrolling is enabled; other
            // selections are just recorded.
            if (!scroll.vertical || current == null || current.transform.parent != content) return;
            // A row's top offset is its index times the 80-unit pitch; for example, row 6 starts
            // at 480.
            float top = current.transform.GetSiblingIndex() * (RowHeight + Gap);
            float offset = content.anchoredPosition.y;
            // Keeps the offset between the value that shows the row's bottom and the value that
            // shows its top. With a 400-unit window, row 6 allows 154 to 480, so an offset of 0
            // becomes 154, while row 3 allows -86 to 240 and leaves 0 unchanged.
            float target = Mathf.Clamp(offset, top + RowHeight - windowSize.preferredHeight, top);
            if (!Mathf.Approximately(target, offset)) SetOffset(target);
        }

        private void SetOffset(float offset)
        {
            // Converts a top-down unit offset into ScrollRect's normalized position, where 1 is
            // the top. Content 800 and window 400 give extent 400, so offset 154 becomes 0.615.
            // When everything fits, the list is pinned to the top.
            var extent = content.rect.height - windowSize.preferredHeight;
            scroll.verticalNormalizedPosition = extent > 0f ? 1f - Mathf.Clamp01(offset / extent) : 1f;
        }

        // One permanent entry per blocked building; refresh only position, links and text.
        // A cleared building vanishes; a selection on it moves to a surviving neighbor.
        private void Refresh(bool opening)
        {
            nextRefresh = Time.unscaledTime + 0.2f;
            var current = EventSystem.current?.currentSelectedGameObject;
            // The selected row's sibling index equals its index in rows, because Collect keeps
            // sibling order in step with list order.
            int selectedIndex = current != null && current.transform.parent == content
                ? current.transform.GetSiblingIndex() : -1;

            foreach (var entry in rows) entry.Present = false;
            nextRows.Clear();
            seen.Clear();
            titleCounts.Clear();
            hasFilteredWarnings = false;
            var city = CityManager.Instance;
            // With no CityManager nothing is collected, so every existing row is removed below.
            if (city != null) { Collect(city.GetBuildings()); Collect(city.GetOutposts()); }

            Button nextNeighbor = null;
            // If the selected row's building dropped out, the nearest surviving row in the old
            // order is remembered before rows are replaced.
            if (selectedIndex >= 0 && selectedIndex < rows.Count && !rows[selectedIndex].Present)
            {
                int searchIndex = FindSurvivingNeighbor(selectedIndex, rows.Count,
                    index => rows[index].Present);
                if (searchIndex >= 0) nextNeighbor = rows[searchIndex].Button;
            }

            // Duplicate titles get the building's position appended.
            foreach (var entry in nextRows)
            {
                var suffix = titleCounts[entry.Title] > 1
                    ? string.Format("  <color=#FFE0AA>({0:0.##}, {1:0.##})</color>",
                        entry.Building.transform.position.x, entry.Building.transform.position.y) : "";
                // Each label is written only when its text differs, so unchanged rows are left
                // alone on every 0.2 s pass.
                if (entry.Text.text != entry.Title + suffix) entry.Text.text = entry.Title + suffix;
                if (entry.Detail.text != entry.Reason) entry.Detail.text = entry.Reason;
                if (entry.Badge.text != entry.StatusIcon) entry.Badge.text = entry.StatusIcon;
            }

            foreach (var entry in rows)
                if (!entry.Present)
                {
                    entries.Remove(entry.Building);
                    // Detaching before Destroy removes the row from content right away, so this
                    // frame's layout and sibling indices no longer count it.
                    entry.Button.gameObject.SetActive(false);
                    entry.Button.transform.SetParent(null, false);
                    Destroy(entry.Button.gameObject);
                }

            // Swap, never rebuild: the finished pass becomes `rows` and next frame's scratch list
            // reuses this frame's allocation.
            (rows, nextRows) = (nextRows, rows);
            // Each row links up to the previous row and down to the next one; the last row links
            // down to Back, and the first row has no up link.
            for (int i = 0; i < rows.Count; i++)
                Link(rows[i].Button, i > 0 ? rows[i - 1].Button : null, i + 1 < rows.Count ? rows[i + 1].Button : back);
            Link(back, rows.Count > 0 ? rows[rows.Count - 1].Button : null, null);
            // n rows take n × 80 − 6 units, so 5 rows give 394; 0 rows give max(0, −6) = 0.
            float contentHeight = Mathf.Max(0f, rows.Count * (RowHeight + Gap) - Gap);
            float shownHeight = Mathf.Min(contentHeight, AvailableHeight());
            bool frameChanged = !Mathf.Approximately(shownHeight, windowSize.preferredHeight) ||
                !Mathf.Approximately(contentHeight, content.rect.height);
            var scrollbar = scroll.verticalScrollbar;
            // The 0.5-unit tolerance keeps rounding differences from switching the scrollbar on.
            scroll.vertical = contentHeight > shownHeight + 0.5f;
            if (scrollbar != null)
            {
                scrollbar.gameObject.SetActive(scroll.vertical);
                // Insets the viewport by 26 units so rows clear the 20-unit bar.
                viewport.offsetMax = new Vector2(scroll.vertical ? -26 : 0, 0f);
            }
            string notice = hasFilteredWarnings ? "No blocked buildings match your filters."
                : "No blocked buildings.";
            if (emptyNotice.text != notice) emptyNotice.text = notice;
            empty.SetActive(rows.Count == 0);
            string guidance = settings.RowAction == BlockedBuildingAction.OpenInspection
                ? "Select a building to inspect." : "Select a building to visit.";
            if (visitHint.text != guidance) visitHint.text = guidance;
            visitHint.enabled = rows.Count > 0;
            scroll.gameObject.SetActive(rows.Count > 0);

            // When the window or content height changed, the layout is rebuilt immediately so
            // content.rect is current, and the previous offset is then reapplied through
            // SetOffset.
            if (frameChanged)
            {
                float previousOffset = content.anchoredPosition.y;
                windowSize.minHeight = windowSize.preferredHeight = shownHeight;
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
                LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)transform);
                SetOffset(previousOffset);
            }

            // Reselects on opening, or when the selected row was destroyed or deactivated. The
            // surviving neighbor comes first, then the clamped old index, then Back: selected
            // index 4 with 3 rows left and no remembered neighbor selects row 2.
            if (opening || (selectedIndex >= 0 && (current == null || !current.activeInHierarchy)))
            {
                // Back is selected when no rows remain.
                var target = nextNeighbor ?? (rows.Count == 0 ? back
                    : rows[Mathf.Clamp(selectedIndex, 0, rows.Count - 1)].Button);
                // Both the GamepadManager and the EventSystem are told, so they agree on the
                // selection.
                GamepadManager.Instance.SetGameObjectToSelect(target.gameObject, true);
                EventSystem.current?.SetSelectedGameObject(target.gameObject);
                RevealSelection(target.gameObject);
            }
            else if (selectedIndex >= 0)
            {
                // current is non-null here because the branch above handled null. The view scrolls
                // when the row's index shifted, or when the frame resized while a gamepad is in
                // use.
                if (current.transform.GetSiblingIndex() != selectedIndex || frameChanged && GamepadManager.Instance.IsGamepadInUse())
                    RevealSelection(current);
            }
        }

        // A selected building that just cleared hands off to the nearest surviving row.
        private static int FindSurvivingNeighbor(int oldIndex, int count, Func<int, bool> present)
        {
            for (int distance = 1; distance < count; distance++)
            {
                int high = oldIndex + distance;
                if (high < count && present(high)) return high;
                int low = oldIndex - distance;
                if (low >= 0 && present(low)) return low;
            }
            return -1;
        }

        // Height left for the rows between the safe area's bottom and the resource bar, in canvas
        // units; also records the screen edges that LateUpdate keeps the window within.
        private float AvailableHeight()
        {
            var canvas = GetComponentInParent<Canvas>().rootCanvas;
            var screenCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            var center = RectTransformUtility.WorldToScreenPoint(screenCamera, transform.position);
            float pixelsPerUnit = Mathf.Max(0.01f, RectTransformUtility.WorldToScreenPoint(
                screenCamera, transform.TransformPoint(Vector3.up)).y - center.y);
            var safe = Screen.safeArea;
            float upper = safe.yMax;
            if (resourceBar != null)
            {
                // Collects only active graphics; the list passed in is refilled, so nothing builds
                // up across calls.
                resourceBar.GetComponentsInChildren(false, hudGraphics);
                float reachX = (((RectTransform)transform).rect.width * 0.5f + 50f) * pixelsPerUnit;
                foreach (var graphic in hudGraphics)
                    if (!graphic.isActiveAndEnabled || graphic.color.a <= 0f) continue;
                    else
                    {
                        graphic.rectTransform.GetWorldCorners(corners);
                        var bottomLeft = RectTransformUtility.WorldToScreenPoint(screenCamera, corners[0]);
                        var topRight = RectTransformUtility.WorldToScreenPoint(screenCamera, corners[2]);
                        // Only graphics in the upper half of the screen that overlap the list's
                        // width plus 50 units on each side lower the top limit, to the lowest such
                        // bottom edge.
                        if (bottomLeft.y > Screen.height * 0.5f && topRight.x > center.x - reachX &&
                            bottomLeft.x < center.x + reachX)
                            upper = Mathf.Min(upper, bottomLeft.y);
                    }
            }
            uiCamera = screenCamera;
            lowerEdge = safe.yMin + 14f * pixelsPerUnit;
            upperEdge = upper - 14f * pixelsPerUnit;
            float movingEdges = 90f + BackHeight + Gap;
            return Mathf.Max(RowHeight, Mathf.Floor((upperEdge - lowerEdge) / pixelsPerUnit - movingEdges));
        }

        /// <summary>
        /// Measures where the header top and panel bottom would sit without the current shift by
        /// subtracting appliedShift. Clamp(0, lowerEdge − panelBottom, upperEdge − headerTop) is 0
        /// when both fit; a panel 10 px below lowerEdge gives 10 px, divided into units. Changes
        /// under 0.25 units are ignored so the frame does not twitch.
        /// </summary>
        private void LateUpdate()
        {
            // Shifts the overlay frame so its header and panel stay within the edges found by
            // AvailableHeight.
            if (title == null || !title.gameObject.activeInHierarchy) return;
            // Scale is measured on the frame's parent, which the shift never moves.
            var viewportRect = (RectTransform)frame.parent;
            var lower = RectTransformUtility.WorldToScreenPoint(uiCamera, viewportRect.position);
            float pixelsPerUnit = RectTransformUtility.WorldToScreenPoint(
                uiCamera, viewportRect.TransformPoint(Vector3.up)).y - lower.y;
            // A zero or inverted scale would make the division meaningless, so nothing moves.
            if (pixelsPerUnit <= 0f) return;
            title.GetWorldCorners(corners);
            float headerTop = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[2]).y - appliedShift * pixelsPerUnit;
            panel.GetWorldCorners(corners);
            float panelBottom = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[0]).y - appliedShift * pixelsPerUnit;
            float shift = Mathf.Clamp(0f, lowerEdge - panelBottom, upperEdge - headerTop) / pixelsPerUnit;
            if (Mathf.Abs(shift - appliedShift) > 0.25f)
            {
                frame.anchoredPosition += Vector2.up * (shift - appliedShift);
                appliedShift = shift;
            }
        }

        // Explicit up/down navigation between the rows and the Back button.
        private static void Link(Button button, Button up, Button down) =>
            button.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = up, selectOnDown = down };

        /// <summary>
        /// Skips null, inactive, removed, already-seen and overlay-less buildings before counting
        /// the title. The diagnosis callbacks record the status icon as markup in the prompt's
        /// style. Blocked buildings that pass the filter reuse or create their row and are moved to
        /// sibling index nextRows.Count, so display order follows the city's list order.
        /// </summary>
        private void Collect(List<BuildingCity> buildings)
        {
            foreach (var building in buildings)
            {
                if (building == null || !building.isActiveAndEnabled || building.ShouldRemove() || !seen.Add(building)) continue;
                if (building.GetComponent<UIBuildingOverlay>() == null) continue;
                // A null title is counted and shown as the empty string.
                string title = building.GetTitle() ?? string.Empty;
                titleCounts.TryGetValue(title, out int titleCount);
                titleCounts[title] = titleCount + 1;
                string statusIcon = null;
                var diagnosis = ProductionStatus.Diagnose(building, sprite =>
                    {
                        statusIcon = ResourceIcon.Tag(promptStyle, sprite);
                        return null;
                    }, name =>
                    {
                        statusIcon = ResourceIcon.Glyph(promptStyle, name);
                        return null;
                    }, true);
                if (diagnosis.kind == BlockerKind.None) continue;
                // Filtered blockers still count, so the empty notice can say the filters hide
                // results.
                if (!settings.Includes(diagnosis.kind)) { hasFilteredWarnings = true; continue; }
                // New rows are appended under content and then moved into place by the
                // sibling-index check below.
                if (!entries.TryGetValue(building, out var entry)) entries.Add(building, entry = AddRow(building));
                if (entry.Present) continue;
                entry.Present = true;
                if (entry.Button.transform.GetSiblingIndex() != nextRows.Count)
                    entry.Button.transform.SetSiblingIndex(nextRows.Count);
                nextRows.Add(entry);
                // Falls back to the sprite renderer's sprite; the Image is disabled when neither
                // exists, so no blank square shows.
                var icon = building.icon ?? building.GetSpriteRenderer()?.sprite;
                entry.Icon.sprite = icon;
                entry.Icon.enabled = icon != null;
                entry.Title = title;
                entry.Reason = diagnosis.message;
                entry.StatusIcon = statusIcon ?? string.Empty;
            }
        }

        // Focus the exact blocked building, not whichever live sibling now occupies its old row
        // after Refresh has compacted the rows. First confirm the building is still blocked.
        private void Jump(BuildingCity building)
        {
            var city = CityManager.Instance;
            if (building == null || !building.isActiveAndEnabled || building.ShouldRemove() || city == null ||
                !(city.GetBuildings().Contains(building) || city.GetOutposts().Contains(building)) ||
                !settings.Includes(ProductionStatus.Diagnose(building, null, null, false).kind))
            {
                Refresh(opening: false);
                return;
            }
            var overlay = building.GetComponent<UIBuildingOverlay>();
            var camera = GameCamera.Instance;
            var overlayManager = OverlayManager.Instance;
            // Continues only if the overlay closes and no overlay is left open; otherwise the
            // click does nothing further.
            if (overlay == null || camera == null || !overlayManager.CloseOverlay(false) || overlayManager.IsOpen()) return;
            bool openInspection = settings.RowAction == BlockedBuildingAction.OpenInspection && overlay.IsInteractable();
            bool navigatingWithGamepad = GamepadManager.Instance.IsGamepadInUse() &&
                EventSystem.current != null;
            var interactive = building.GetComponent<Collider2D>();
            // Aims at the collider's center when one exists, otherwise at the transform.
            var point = interactive != null ? interactive.bounds.center : building.transform.position;
            Collider2D visitedRegion = null;
            // With a gamepad and no inspection, searches the overlay's enabled UI-layer colliders
            // whose pointer-enter handler is the overlay itself. VisitPoint.Choose picks a point
            // that IsClearVisitPoint accepts, and the first collider that yields one wins.
            if (navigatingWithGamepad && !openInspection)
                foreach (var hit in overlay.GetComponentsInChildren<Collider2D>())
                    if (!hit.enabled || (ShaderParameters.LayerMaskUI & (1 << hit.gameObject.layer)) == 0 || ExecuteEvents.GetEventHandler<IPointerEnterHandler>(hit.gameObject) != overlay.gameObject) continue;
                    else
                    {
                        var bounds = hit.bounds;
                        var objectPosition = hit.transform.position;
                        var visitPoint = VisitPoint.Choose((bounds.center.x, bounds.center.y),
                            (objectPosition.x, objectPosition.y), bounds.extents.x,
                            bounds.extents.y, hit.isTrigger, (x, y) => IsClearVisitPoint(hit, new Vector2(x, y)));
                        if (visitPoint == null) continue;
                        point = new Vector3(visitPoint.Value.x, visitPoint.Value.y, bounds.center.z);
                        visitedRegion = hit;
                        break;
                    }
            // Stops camera motion, jumps to the point and targets the camera's resulting position.
            camera.SetCurrentNavigationVelocity(Vector2.zero);
            camera.SetPosition(point);
            camera.SetTarget(camera.transform.position, 100f);
            if (openInspection) overlay.Open(false, "");
            else if (navigatingWithGamepad)
            {
                // If the camera did not end on a clear spot of the chosen region, highlighting
                // would miss, so the inspection opens instead when the building is interactable.
                if (visitedRegion == null || !IsClearVisitPoint(visitedRegion, camera.transform.position))
                {
                    if (overlay.IsInteractable()) overlay.Open(false, "");
                    return;
                }
                // Simulates pointer exit on any other highlighted building and pointer enter on
                // this one, at the gamepad cursor position.
                var pointer = new PointerEventData(EventSystem.current) { position = GamepadManager.Instance.GetCursorPosition() };
                var previousHighlight = CityManager.Instance.GetHighlightedBuilding();
                if (previousHighlight != null && previousHighlight != building)
                    previousHighlight.GetComponent<UIBuildingOverlay>()?.OnPointerExit(pointer);
                if (CityManager.Instance.GetHighlightedBuilding() != building)
                    overlay.OnPointerEnter(pointer);
            }
        }

        /// <summary>
        /// True only when the point lies inside target and target is the only UI-layer collider
        /// within 0.18 units, so a highlight there cannot fall on a neighbor.
        /// </summary>
        private static bool IsClearVisitPoint(Collider2D target, Vector2 point)
        {
            if (!target.OverlapPoint(point)) return false;
            var nearby = Physics2D.OverlapCircleAll(point, VisitPoint.Clearance, ShaderParameters.LayerMaskUI);
            return nearby.Length == 1 && nearby[0] == target;
        }

        /// <summary>
        /// Moves the shared frame back by the applied shift, then destroys the list so the next
        /// Open builds a fresh one.
        /// </summary>
        private void OnDisable()
        {
            if (frame != null) frame.anchoredPosition -= Vector2.up * appliedShift;
            appliedShift = 0f;
            Destroy(gameObject);
        }
    }
}
