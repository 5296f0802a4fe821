/*
 * Builds and maintains an overlay list of every city building and outpost for which
 * ProductionStatus returns a reason, with one row per building (icon, title, reason, status glyph)
 * above a footer that holds a hint and a Back button. Open creates the host object and this
 * component, and Build lays out the scroll view and footer before the first Refresh. Update calls
 * Refresh every 0.2 unscaled seconds and keeps the selected row scrolled into view. Refresh reuses
 * rows keyed by building, destroys rows that are no longer reported and rewires gamepad
 * navigation. It also sizes the window with AvailableHeight, which records the screen edges that
 * LateUpdate uses to shift the frame. Clicking a row calls Jump, which closes the overlay and
 * moves the game camera to that building.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ProductionBottlenecks {

sealed class BlockedBuildingsList : MonoBehaviour {
    /// <summary>
    /// Harmony ref to OverlayManager's private field "cancelButtonPrompt", which Build turns on
    /// when the list opens.
    /// </summary>
    static readonly AccessTools.FieldRef<OverlayManager, GameObject> CancelPrompt = AccessTools.FieldRefAccess<OverlayManager, GameObject>("cancelButtonPrompt");
    /// <summary>
    /// RowHeight + Gap (80 units) is the vertical stride of one row in the content; scrolling,
    /// selection reveal and content height are all computed from it.
    /// </summary>
    const float RowHeight = 74f, Gap = 6f;
    const float BackWidth = 230f, BackHeight = 38f;

    /// <summary>
    /// Creates a button that copies sprite, colors, transition and label font from style, which
    /// defaults to the first Button in the UI/OverlayElementButton resource. A non-null fillTint
    /// replaces the border color. The label stretches across the whole button, and the button is
    /// returned already active with its click listener attached.
    /// </summary>
    static Button AddButton(Transform parent, string title, float height, UnityAction action, Button style = null, Color32? fillTint = null) {
        if (style == null) style = Resources.Load<GameObject>("UI/OverlayElementButton").GetComponentInChildren<Button>(true);
        var bodyText = style.GetComponentInChildren<TextMeshProUGUI>(true);
        var button = new GameObject(title, typeof(RectTransform), typeof(Image), typeof(SteppedButton), typeof(LayoutElement));
        button.transform.SetParent(parent, false);
        var image = button.GetComponent<Image>();
        var border = (Image)style.targetGraphic;
        image.sprite = border.sprite;
        image.type = border.type;
        image.color = fillTint.HasValue ? (Color)fillTint.Value : border.color;
        image.pixelsPerUnitMultiplier = border.pixelsPerUnitMultiplier;
        var control = button.GetComponent<SteppedButton>();
        control.targetGraphic = image;
        control.colors = style.colors;
        control.transition = style.transition;
        var sprites = style.spriteState;
        // Hover then shows the same sprite as keyboard or gamepad selection.
        if (sprites.selectedSprite != null) sprites.highlightedSprite = sprites.selectedSprite;
        control.spriteState = sprites;
        control.SetUpEdge(image, fillTint != null || control.transition != Selectable.Transition.SpriteSwap || sprites.selectedSprite == null);

        var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        var textRect = text.rectTransform;
        textRect.SetParent(button.transform, false);
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        // The label fills the button with an 8-unit inset on each side.
        textRect.offsetMin = new Vector2(8f, 0f);
        textRect.offsetMax = new Vector2(-8f, 0f);
        text.font = bodyText.font;
        text.fontSharedMaterial = bodyText.fontSharedMaterial;
        text.spriteAsset = bodyText.spriteAsset;
        text.color = bodyText.color;
        text.alignment = TextAlignmentOptions.Center;
        text.fontSize = 28f;
        text.text = title;
        // Keeps the label from catching raycasts, so clicks land on the button's Image.
        text.raycastTarget = false;

        var layout = button.GetComponent<LayoutElement>();
        // Height is fixed to the requested value, while width starts at 300 and can flex to fill
        // the parent layout.
        layout.minHeight = layout.preferredHeight = height;
        layout.preferredWidth = 300f;
        layout.flexibleWidth = 1f;
        ((RectTransform)button.transform).sizeDelta = new Vector2(300f, height);

        control.onClick.AddListener(action);
        var navigation = control.navigation;
        navigation.mode = Navigation.Mode.Automatic;
        control.navigation = navigation;
        button.SetActive(true);
        return control;
    }

    /// <summary>
    /// Styles Back after the Cancel button of the UI/OverlayMessage prefab. If that prefab or child
    /// is missing, reference is null and AddButton falls back to its default style. The button
    /// keeps a fixed 230-unit width with no flex, so the hint takes the rest of the footer.
    /// </summary>
    static Button AddBack(Transform footer) {
        var reference = Resources.Load<GameObject>("UI/OverlayMessage")
            ?.transform.Find("Buttons/Cancel")?.GetComponent<Button>();
        var back = AddButton(footer, "Back", BackHeight, () => OverlayManager.Instance.Cancel(true), reference);
        var label = back.GetComponentInChildren<TextMeshProUGUI>();
        var source = reference == null ? null : reference.GetComponentInChildren<TMP_Text>(true);
        if (source != null) label.fontSize = source.fontSize;
        label.enableWordWrapping = false;
        var layout = back.GetComponent<LayoutElement>();
        layout.minWidth = layout.preferredWidth = BackWidth;
        layout.flexibleWidth = 0f;
        return back;
    }

    /// <summary>
    /// Adds the entry button that opens this list to the given panel; the caller supplies the open
    /// action.
    /// </summary>
    internal static GameObject AddLauncher(Transform panel, UnityAction open) =>
        AddButton(panel, "Blocked Buildings", 42f, open).gameObject;

    /// <summary>
    /// Creates a 440-wide vertical stack under panel whose height follows its content through the
    /// ContentSizeFitter, then attaches this component and builds it.
    /// </summary>
    internal static void Open(Transform panel) {
        var host = new GameObject("Blocked buildings list", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement), typeof(ContentSizeFitter));
        host.transform.SetParent(panel, false);
        var stack = host.GetComponent<VerticalLayoutGroup>();
        stack.childControlWidth = stack.childControlHeight = true;
        stack.childForceExpandWidth = true;
        stack.childForceExpandHeight = false;
        stack.spacing = Gap;

        var size = host.GetComponent<LayoutElement>();
        size.minWidth = size.preferredWidth = 440f;
        ((RectTransform)host.transform).sizeDelta = new Vector2(440f, 0f);
        host.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        // Build must run right after AddComponent, because Update and Refresh expect scroll,
        // content, back and the other fields to be set.
        host.AddComponent<BlockedBuildingsList>().Build();
    }

    /// <summary>
    /// Maps each building to its row and lives across refreshes, so a building that stays blocked
    /// keeps the same button and its selection.
    /// </summary>
    readonly Dictionary<BuildingCity, Entry> entries = new Dictionary<BuildingCity, Entry>();
    /// <summary>
    /// Counts titles seen in the current refresh so that rows sharing a title can get coordinates
    /// appended.
    /// </summary>
    readonly Dictionary<string, int> titleCounts = new Dictionary<string, int>();
    /// <summary>
    /// Stops a building from being counted twice when it appears in both the buildings and the
    /// outposts lists.
    /// </summary>
    readonly HashSet<BuildingCity> seen = new HashSet<BuildingCity>();
    /// <summary>
    /// rows holds the order from the last refresh and nextRows the order being built; Refresh swaps
    /// them at the end.
    /// </summary>
    List<Entry> rows = new List<Entry>();
    List<Entry> nextRows = new List<Entry>();
    /// <summary>
    /// Scratch buffers reused by AvailableHeight and LateUpdate so they don't allocate every frame.
    /// </summary>
    readonly List<Graphic> hudGraphics = new List<Graphic>();
    readonly Vector3[] corners = new Vector3[4];

    /// <summary>
    /// One list row. Present marks rows found during the current refresh, and Title, Reason and
    /// StatusIcon hold raw values that Refresh writes into the texts afterwards.
    /// </summary>
    sealed class Entry {
        public BuildingCity Building;
        public Button Button;
        public TextMeshProUGUI Text, Detail, Badge;
        public string StatusIcon;
        public Image Icon;
        public bool Present;
        public string Title, Reason;
    }

    ScrollRect scroll;
    RectTransform content, viewport;
    LayoutElement windowSize;
    Transform resourceBar;
    RectTransform panel, frame, title;
    /// <summary>
    /// lowerEdge and upperEdge are screen-space limits set by AvailableHeight. appliedShift is how
    /// many local units LateUpdate has moved the frame up or down.
    /// </summary>
    float lowerEdge, upperEdge, appliedShift;
    Camera uiCamera;
    Button back;
    TextMeshProUGUI visitHint;
    GameObject empty;
    TextMeshProUGUI promptStyle;
    GameObject lastSelection;
    /// <summary>
    /// Unscaled time, so the list keeps refreshing while the game is paused.
    /// </summary>
    float nextRefresh;

    void Build() {
        var scrollObject = new GameObject("Building rows", typeof(RectTransform), typeof(ScrollRect), typeof(LayoutElement));
        scrollObject.transform.SetParent(transform, false);
        windowSize = scrollObject.GetComponent<LayoutElement>();
        scroll = scrollObject.GetComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.inertia = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        // Each scroll-wheel step moves exactly one row stride.
        scroll.scrollSensitivity = RowHeight + Gap;

        viewport = NewRect("Viewport", scrollObject.transform);
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = viewport.offsetMax = Vector2.zero;
        viewport.gameObject.AddComponent<Image>().color = Color.clear;
        // RectMask2D clips rows outside the viewport, and the clear Image gives the empty viewport
        // area a raycast target for scrolling.
        viewport.gameObject.AddComponent<RectMask2D>();
        scroll.viewport = viewport;

        content = NewRect("Content", viewport);
        // Top anchors with pivot (1,1) make content.anchoredPosition.y equal how far the list is
        // scrolled down from its top; RevealSelection and Refresh read it that way.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = content.pivot = Vector2.one;
        content.sizeDelta = content.anchoredPosition = Vector2.zero;
        var stack = content.gameObject.AddComponent<VerticalLayoutGroup>();
        stack.spacing = Gap;
        stack.childControlWidth = stack.childControlHeight = stack.childForceExpandWidth = true;
        stack.childForceExpandHeight = false;
        scroll.content = content;

        // Clones the first vertical scrollbar under OverlayManager as a template. Its click event
        // is replaced so the clone drives nothing else, and its navigation is disabled so gamepad
        // movement skips it. It is docked as a 20-unit strip on the right edge. If no scrollbar is
        // found, none is attached and Refresh handles the null.
        foreach (var reference in OverlayManager.Instance.GetComponentsInChildren<Scrollbar>(true)) {
            if (reference.direction is Scrollbar.Direction.BottomToTop or Scrollbar.Direction.TopToBottom) {
                var scrollBar = Instantiate(reference, scrollObject.transform);
                scrollBar.name = "Scroll bar";
                scrollBar.onValueChanged = new Scrollbar.ScrollEvent();
                scrollBar.navigation = new Navigation { mode = Navigation.Mode.None };
                scrollBar.direction = Scrollbar.Direction.BottomToTop;
                var rect = (RectTransform)scrollBar.transform;
                rect.anchorMin = new Vector2(1f, 0f);
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(1f, .5f);
                rect.sizeDelta = new Vector2(20f, 0f);
                rect.anchoredPosition = Vector2.zero;
                scroll.verticalScrollbar = scrollBar;
                break;
            }
        }

        // Message shown in place of the scroll view when no row is present.
        empty = Instantiate(Resources.Load<GameObject>("UI/OverlayElementText"), transform);
        var warning = empty.GetComponentInChildren<TextMeshProUGUI>(true);
        warning.text = "No blocked buildings.";
        warning.raycastTarget = false;

        var footerObject = NewRect("Footer", transform);
        var footerStack = footerObject.gameObject.AddComponent<HorizontalLayoutGroup>();
        footerStack.childControlHeight = footerStack.childControlWidth = true;
        footerStack.childForceExpandWidth = false;
        footerStack.spacing = Gap;
        back = AddBack(footerObject);

        // The Back label serves as the template for the hint text and as the style passed to
        // ResourceIcon when building status glyphs in Collect.
        promptStyle = back.GetComponentInChildren<TextMeshProUGUI>(true);
        visitHint = Instantiate(promptStyle, footerObject);
        visitHint.name = "Visit hint";
        // As first sibling the hint sits left of Back, and its flexible width takes the space Back
        // leaves.
        visitHint.transform.SetAsFirstSibling();
        visitHint.alignment = TextAlignmentOptions.MidlineLeft;
        visitHint.margin = new Vector4(8f, 0f, 0f, 0f);
        visitHint.enableAutoSizing = true;
        visitHint.fontSizeMin = 17f;
        visitHint.fontSizeMax = 24f;
        visitHint.text = "Select a building to visit.";
        visitHint.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

        // Resource bar whose graphics AvailableHeight keeps the window from covering.
        resourceBar = Object.FindObjectOfType<UIHeader>()?.transform.Find("PanelResources");
        panel = (RectTransform)transform.parent;
        while (panel != null && panel.name != "Panel") panel = panel.parent as RectTransform;
        frame = panel?.parent as RectTransform;
        title = frame?.Find("HeaderContainer/Header") as RectTransform;
        CancelPrompt(OverlayManager.Instance)?.SetActive(true);
        // The opening refresh also selects the first row, or Back when the list is empty.
        Refresh(true);
    }

    static RectTransform NewRect(string name, Transform parent) {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>
    /// Builds a row: the title sits on the top half from x=70, the reason on the bottom half from
    /// x=104, the status badge fills the 70–98 slot beside the reason, and a 50×54 icon is centered
    /// at x=35. The click handler captures building, not the row.
    /// </summary>
    Entry AddRow(BuildingCity building) {
        var entry = new Entry { Building = building };
        entry.Button = AddButton(content, "Building " + building.GetInstanceID(), RowHeight, () => Jump(building),
            null, new Color32(192, 130, 114, 255));
        entry.Text = entry.Button.GetComponentInChildren<TextMeshProUGUI>(true);
        PlaceLine(entry.Text, 70f, -12f, .5f, 1f, 29f);

        // Cloned after PlaceLine so the reason inherits the title's font setup before its own
        // placement.
        entry.Detail = Object.Instantiate(entry.Text, entry.Button.transform);
        entry.Detail.name = "Reason";
        PlaceLine(entry.Detail, 104f, -12f, 0f, .5f, 26f);

        entry.Badge = Object.Instantiate(entry.Detail, entry.Button.transform);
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
        iconRect.anchorMax = iconRect.anchorMin = new Vector2(0f, .5f);
        iconRect.anchoredPosition = new Vector2(35f, 0f);
        iconRect.sizeDelta = new Vector2(50f, 54f);
        entry.Icon.raycastTarget = false;
        entry.Icon.preserveAspect = true;
        return entry;
    }

    /// <summary>
    /// bottom and top are anchor fractions of the button's height. A 3-unit inset is applied only
    /// at the outer edge: (0, .5) gives a bottom inset of 3 and none at the middle, while (.5, 1)
    /// gives a top inset of 3.
    /// </summary>
    static void PlaceLine(TextMeshProUGUI caption, float left, float right, float bottom, float top, float size) {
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

    void Update() {
        if (Time.unscaledTime >= nextRefresh) Refresh(false);

        var current = EventSystem.current?.currentSelectedGameObject;
        // Reacts only when the selection changes, so mouse scrolling is not pulled back to the
        // selected row every frame.
        if (current != lastSelection) RevealSelection(current);
    }

    /// <summary>
    /// Scrolls just enough to show the selected row, and only when it is a row of content and
    /// scrolling is on. Example with a 300-unit window and row 5: top=400, so the offset is clamped
    /// to [174, 400], and an offset of 0 becomes 174, which lines the row's bottom up with the
    /// viewport's bottom.
    /// </summary>
    void RevealSelection(GameObject current) {
        lastSelection = current;
        if (!scroll.vertical || current == null || current.transform.parent != content) return;

        var top = current.transform.GetSiblingIndex() * (RowHeight + Gap);
        var offset = content.anchoredPosition.y;
        var clamped = Mathf.Clamp(offset, top + RowHeight - windowSize.preferredHeight, top);
        if (!Mathf.Approximately(clamped, offset)) SetOffset(clamped);
    }

    /// <summary>
    /// Turns an offset from the top into ScrollRect's normalized position, where 1 is the top.
    /// Example: content 554, window 300, so max=254, and an offset of 174 gives 1-0.685=0.315. When
    /// the content fits (max≤0) it stays at 1.
    /// </summary>
    void SetOffset(float offset) {
        var max = content.rect.height - windowSize.preferredHeight;
        scroll.verticalNormalizedPosition = max > 0f ? 1f - Mathf.Clamp01(offset / max) : 1f;
    }

    void Refresh(bool opening) {
        nextRefresh = Time.unscaledTime + .2f;
        var currentObject = EventSystem.current?.currentSelectedGameObject;
        // Read before Collect reorders siblings, so the index still points into the previous rows
        // list, whose order matched the sibling order.
        var selectedIndex = currentObject != null && currentObject.transform.parent == content
            ? currentObject.transform.GetSiblingIndex() : -1;
        Button selectionFallback = null;

        // Every row starts as absent, and Collect marks the ones still reported.
        foreach (var row in rows) row.Present = false;
        nextRows.Clear();
        seen.Clear();
        titleCounts.Clear();
        var cityManager = CityManager.Instance;
        if (cityManager != null) {
            Collect(cityManager.GetBuildings());
            Collect(cityManager.GetOutposts());
        }
        if (selectedIndex >= 0 && selectedIndex < rows.Count && !rows[selectedIndex].Present) {
            // Once a building stops being blocked its row disappears, so move the
            // selection to the nearest row that remains.
            for (var distance = 1; distance < rows.Count && selectionFallback == null; distance++) {
                // At each distance the row below is tried before the row above. Example: if row 2
                // of 5 vanished and row 3 remains, row 3 is chosen.
                if (selectedIndex + distance < rows.Count && rows[selectedIndex + distance].Present)
                    selectionFallback = rows[selectedIndex + distance].Button;
                else if (selectedIndex >= distance && rows[selectedIndex - distance].Present)
                    selectionFallback = rows[selectedIndex - distance].Button;
            }
        }

        // A title shared by more than one building gets that building's world x,y appended in a
        // color tag. The count includes eligible buildings that Collect did not list.
        foreach (var row in nextRows) {
            var title = row.Title;
            if (titleCounts[title] > 1) {
                var position = row.Building.transform.position;
                title += $"  <color=#FFE0AA>({position.x:0.##}, {position.y:0.##})</color>";
            }
            // Assigning only changed strings keeps TMP from re-laying out unchanged rows on every
            // 0.2 s pass.
            if (row.Text.text != title) row.Text.text = title;
            if (row.Detail.text != row.Reason) row.Detail.text = row.Reason;
            if (row.Badge.text != row.StatusIcon) row.Badge.text = row.StatusIcon;
        }

        // Detaching the row before Destroy takes it out of content's layout right away, since
        // Destroy only takes effect at the end of the frame.
        foreach (var row in rows)
            if (!row.Present) {
                entries.Remove(row.Building);
                row.Button.gameObject.SetActive(false);
                row.Button.transform.SetParent(null, false);
                Object.Destroy(row.Button.gameObject);
            }

        (rows, nextRows) = (nextRows, rows);
        // After the swap rows holds the new order. Navigation is explicit: up goes to the previous
        // row, down to the next, the last row goes down to Back, and the first row has no up.
        for (var i = 0; i < rows.Count; i++)
            Link(rows[i].Button, i > 0 ? rows[i - 1].Button : null, i + 1 < rows.Count ? rows[i + 1].Button : back);
        // From Back, up returns to the last row; down goes nowhere.
        Link(back, rows.Count > 0 ? rows[rows.Count - 1].Button : null, null);

        // n rows take n strides minus one trailing gap; 3 rows give 234, and 0 rows give 0 through
        // Max.
        var contentHeight = Mathf.Max(0f, rows.Count * (RowHeight + Gap) - Gap);
        // The window shows the whole list unless it is taller than the screen allows, and
        // scrolling makes up the rest.
        var height = Mathf.Min(contentHeight, AvailableHeight());
        var changed = !Mathf.Approximately(height, windowSize.preferredHeight)
            || !Mathf.Approximately(contentHeight, content.rect.height);

        var scrollBar = scroll.verticalScrollbar;
        // 0.5px tolerance keeps exact-fit lists static and avoids visible scroll
        // growth for tiny layout differences.
        scroll.vertical = contentHeight > height + .5f;
        // When the scrollbar is shown, the viewport's right edge moves in 26 units so rows clear
        // the 20-unit bar.
        if (scrollBar != null) {
            scrollBar.gameObject.SetActive(scroll.vertical);
            viewport.offsetMax = new Vector2(scroll.vertical ? -26 : 0, 0);
        }
        empty.SetActive(rows.Count == 0);
        visitHint.enabled = rows.Count > 0;
        scroll.gameObject.SetActive(rows.Count > 0);
        // Saves the scroll offset before resizing, rebuilds so content.rect reflects the new
        // height, then reapplies the offset; SetOffset clamps it to the new range.
        if (changed) {
            var previousOffset = content.anchoredPosition.y;
            windowSize.minHeight = windowSize.preferredHeight = height;
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)transform);
            SetOffset(previousOffset);
        }

        // On opening, or when the selected row was destroyed or deactivated, selection moves to
        // the fallback row, then to the same index clamped to the new count, then to Back.
        // GamepadManager and the EventSystem are both told.
        if (opening || (selectedIndex >= 0 && (currentObject == null || !currentObject.activeInHierarchy))) {
            var target = selectionFallback ?? (rows.Count > 0
                ? rows[Mathf.Clamp(selectedIndex, 0, rows.Count - 1)].Button : back);
            GamepadManager.Instance.SetGameObjectToSelect(target.gameObject, true);
            EventSystem.current?.SetSelectedGameObject(target.gameObject);
            RevealSelection(target.gameObject);
        } else if (selectedIndex >= 0 && (currentObject.transform.GetSiblingIndex() != selectedIndex
            || changed && GamepadManager.Instance.IsGamepadInUse())) {
            // Otherwise the view follows the selected row when it moved to a new index, or when
            // the layout changed while a gamepad is in use.
            RevealSelection(currentObject);
        }
    }

    /// <summary>
    /// Measures how many screen pixels one local unit covers (at least .01). The top limit starts
    /// at the safe area's top and drops to the bottom of any visible resource-bar graphic in the
    /// upper half of the screen that overlaps the window's width plus 50 units per side. It stores
    /// both edges, then returns the height left after 90 units, Back and a gap, floored and never
    /// below one row. Example: edges 1000 px apart at 2 px per unit give 500-134=366.
    /// </summary>
    float AvailableHeight() {
        var canvas = GetComponentInParent<Canvas>().rootCanvas;
        // A screen-space-overlay canvas has to be converted with a null camera.
        var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        var localOrigin = RectTransformUtility.WorldToScreenPoint(camera, transform.position);
        var screenPerLocalUnit = Mathf.Max(.01f,
            RectTransformUtility.WorldToScreenPoint(camera, transform.TransformPoint(Vector3.up)).y - localOrigin.y);
        var safeArea = Screen.safeArea;
        var hardTop = safeArea.yMax;
        if (resourceBar != null) {
            resourceBar.GetComponentsInChildren(false, hudGraphics);
            var halfWidth = ((RectTransform)transform).rect.width / 2f + 50f;
            var windowCenter = localOrigin.x;
            var fullWidth = halfWidth * screenPerLocalUnit;
            foreach (var graphic in hudGraphics) {
                if (!graphic.isActiveAndEnabled || graphic.color.a <= 0f) continue;
                graphic.rectTransform.GetWorldCorners(corners);
                var bottomLeft = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
                var topRight = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
                // Graphics whose bottom lies in the lower half of the screen are not treated as
                // top obstacles.
                if (bottomLeft.y <= Screen.height * .5f) continue;
                // Skips graphics lying wholly left or right of the widened window span.
                if (topRight.x <= windowCenter - fullWidth || bottomLeft.x >= windowCenter + fullWidth) continue;
                if (bottomLeft.y > Screen.height * .5f) hardTop = Mathf.Min(hardTop, bottomLeft.y);
            }
        }
        // Kept for LateUpdate, which converts positions with the same camera.
        uiCamera = camera;
        lowerEdge = safeArea.yMin + Gap * 2f * screenPerLocalUnit;
        upperEdge = hardTop - Gap * 2f * screenPerLocalUnit;
        return Mathf.Max(RowHeight, Mathf.Floor((upperEdge - lowerEdge) / screenPerLocalUnit - 90f - BackHeight - Gap));
    }

    /// <summary>
    /// Keeps the window between the stored edges. The header top and panel bottom are measured with
    /// the current shift removed, and Clamp(0, lowerEdge-bottom, upperEdge-top) returns 0 unless
    /// the bottom falls below lowerEdge (push up) or the top rises above upperEdge (push down).
    /// Example: bottom at 20 px, lowerEdge 30, scale 2 gives a 5-unit upward shift.
    /// </summary>
    void LateUpdate() {
        if (title == null || !title.gameObject.activeInHierarchy) return;

        var uiParent = (RectTransform)frame.parent;
        var localOrigin = RectTransformUtility.WorldToScreenPoint(uiCamera, uiParent.position);
        var screenPerLocalUnit = RectTransformUtility.WorldToScreenPoint(uiCamera, uiParent.TransformPoint(Vector3.up)).y
            - localOrigin.y;
        // A zero or flipped scale would make the division meaningless.
        if (screenPerLocalUnit <= 0f) return;

        title.GetWorldCorners(corners);
        var top = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[2]).y - appliedShift * screenPerLocalUnit;
        panel.GetWorldCorners(corners);
        var bottom = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[0]).y - appliedShift * screenPerLocalUnit;
        var target = Mathf.Clamp(0f, lowerEdge - bottom, upperEdge - top) / screenPerLocalUnit;
        // Changes of a quarter unit or less are ignored so the frame doesn't jitter.
        if (Mathf.Abs(target - appliedShift) <= .25f) return;

        frame.anchoredPosition += Vector2.up * (target - appliedShift);
        appliedShift = target;
    }

    static void Link(Button button, Button up, Button down) =>
        button.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = up, selectOnDown = down };

    /// <summary>
    /// Skips null, inactive or removed buildings, ones already seen in this refresh, and ones
    /// without a UIBuildingOverlay. A building appears only when ReadStyled returns a reason. Its
    /// row is reused or created and then moved to the next sibling slot.
    /// </summary>
    void Collect(List<BuildingCity> buildings) {
        foreach (var building in buildings) {
            if (building == null || !building.isActiveAndEnabled || building.ShouldRemove() || !seen.Add(building)
                || building.GetComponent<UIBuildingOverlay>() == null) continue;
            var title = building.GetTitle() ?? string.Empty;
            titleCounts.TryGetValue(title, out var titleCount);
            titleCounts[title] = titleCount + 1;
            string statusIcon = null;
            // Both callbacks store the formatted glyph for the status sprite or name in statusIcon
            // and return null.
            var reason = ProductionStatus.ReadStyled(building,
                sprite => { statusIcon = ResourceIcon.Tag(promptStyle, sprite); return null; },
                name => { statusIcon = ResourceIcon.Glyph(promptStyle, name); return null; }, true);
            if (reason == null) continue;
            if (!entries.TryGetValue(building, out var row))
                entries.Add(building, row = AddRow(building));
            if (row.Present) continue;
            row.Present = true;
            // Makes the sibling order match nextRows, which the index-based selection and reveal
            // math depend on.
            if (row.Button.transform.GetSiblingIndex() != nextRows.Count)
                row.Button.transform.SetSiblingIndex(nextRows.Count);
            nextRows.Add(row);

            // Falls back to the sprite renderer's sprite, and the icon is hidden when neither
            // exists.
            var sprite = building.icon ?? building.GetSpriteRenderer()?.sprite;
            row.Icon.sprite = sprite;
            row.Icon.enabled = sprite != null;
            row.Title = title;
            row.Reason = reason;
            row.StatusIcon = statusIcon ?? string.Empty;
        }
    }

    /// <summary>
    /// Checks again that the building still exists, belongs to the city and is still blocked; if
    /// not, it refreshes the list instead of moving. It returns early when the overlay won't close
    /// or stays open. The camera then jumps to the building, and under gamepad control the building
    /// gets highlighted or opened.
    /// </summary>
    void Jump(BuildingCity building) {
        var cityManager = CityManager.Instance;
        if (building == null || !building.isActiveAndEnabled || building.ShouldRemove() || cityManager == null
            || (!cityManager.GetBuildings().Contains(building) && !cityManager.GetOutposts().Contains(building))
            || ProductionStatus.Read(building, null) == null) { Refresh(false); return; }
        var interaction = building.GetComponent<UIBuildingOverlay>();
        var camera = GameCamera.Instance;
        var overlay = OverlayManager.Instance;
        if (interaction == null || camera == null || !overlay.CloseOverlay(false) || overlay.IsOpen()) return;

        var keyboardOrController = GamepadManager.Instance.IsGamepadInUse()
            && EventSystem.current != null;
        var ownCollider = interaction.GetComponent<Collider2D>();
        // Default target: the building's own collider center, or its transform position when it
        // has no collider.
        var visitPoint = ownCollider != null ? ownCollider.bounds.center : building.transform.position;
        Collider2D visitedCollider = null;
        // For gamepad use, searches UI-layer child colliders whose pointer-enter handler resolves
        // to the building's overlay object. VisitPoint.Choose looks for a point that
        // IsClearVisitPoint accepts, and the first collider that yields one wins.
        if (keyboardOrController) {
            var childColliders = interaction.GetComponentsInChildren<Collider2D>();
            for (var i = 0; i < childColliders.Length; i++) {
                var hit = childColliders[i];
                if (!hit.enabled || (ShaderParameters.LayerMaskUI & (1 << hit.gameObject.layer)) == 0
                    || ExecuteEvents.GetEventHandler<IPointerEnterHandler>(hit.gameObject) != interaction.gameObject)
                    continue;
                var bounds = hit.bounds;
                var hitPosition = hit.transform.position;
                var overlayPoint = VisitPoint.Choose(
                    (bounds.center.x, bounds.center.y), (hitPosition.x, hitPosition.y),
                    bounds.extents.x, bounds.extents.y, hit.isTrigger,
                    (x, y) => IsClearVisitPoint(hit, new Vector2(x, y)));
                if (overlayPoint.HasValue) {
                    visitPoint = new Vector3(overlayPoint.Value.Item1, overlayPoint.Value.Item2, bounds.center.z);
                    visitedCollider = hit;
                    break;
                }
            }
        }

        // Stops any camera drift before placing the camera on the point and retargeting it there.
        camera.SetCurrentNavigationVelocity(Vector2.zero);
        camera.SetPosition(visitPoint);
        camera.SetTarget(camera.transform.position, 100f);
        if (keyboardOrController) {
            // If no clear point exists, or the camera didn't end up on one, the building's overlay
            // opens directly when it is interactable.
            if (visitedCollider == null || !IsClearVisitPoint(visitedCollider, camera.transform.position)) {
                if (interaction.IsInteractable()) interaction.Open(false, "");
                return;
            }

            // Otherwise simulates the cursor arriving: any other highlighted building gets a
            // pointer exit, then this one gets a pointer enter unless it is already highlighted.
            var pointer = new PointerEventData(EventSystem.current) {
                position = GamepadManager.Instance.GetCursorPosition()
            };
            var highlighted = cityManager.GetHighlightedBuilding();
            if (highlighted != null && highlighted != building)
                highlighted.GetComponent<UIBuildingOverlay>()?.OnPointerExit(pointer);
            if (cityManager.GetHighlightedBuilding() != building)
                interaction.OnPointerEnter(pointer);
        }
    }

    /// <summary>
    /// A point counts as clear when it lies inside target and target is the only UI-layer collider
    /// within a 0.18 radius, so the cursor there would hit only this building.
    /// </summary>
    static bool IsClearVisitPoint(Collider2D target, Vector2 point) {
        if (!target.OverlapPoint(point)) return false;
        var occupants = Physics2D.OverlapCircleAll(point, .18f, ShaderParameters.LayerMaskUI);
        return occupants.Length == 1 && occupants[0] == target;
    }

    /// <summary>
    /// Puts the frame back where it was and destroys the list, so the next Open builds a new one.
    /// </summary>
    void OnDisable() {
        if (frame != null) frame.anchoredPosition -= Vector2.up * appliedShift;
        appliedShift = 0f;
        Destroy(gameObject);
    }
}
}
