/*
 * Adds production-status text for city buildings in two places: a row and a launcher on the
 * building's overlay panel, and a hover tooltip that joins the building title and a reason.
 * Harmony postfixes on overlay generation attach or release the row. LateUpdate polls the
 * highlighted building, rereading status at most every 0.2 seconds. A postfix on the game's
 * warning hover records which native warning is showing, so the tooltip can take over that text.
 * Worker-count patches move the game's worker tooltip when a gamepad is used. The static patch
 * classes reach plugin state through the shared instance, which is cleared on teardown.
 */
using BepInEx;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace ProductionBottlenecks;

[BepInPlugin(Id, "Production Bottlenecks", "0.2.9")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Harmony accessors for TooltipManager's private label and frame fields. They let the code
    /// compare the text on screen with text it displayed itself, and measure the tooltip.
    /// </summary>
    static readonly AccessTools.FieldRef<TooltipManager, TextMeshProUGUI> TooltipLabel = AccessTools.FieldRefAccess<TooltipManager, TextMeshProUGUI>("text");
    static readonly AccessTools.FieldRef<TooltipManager, RectTransform> TooltipFrame = AccessTools.FieldRefAccess<TooltipManager, RectTransform>("rectTransform");
    const string Id = "sfk.productionbottlenecks";
    /// <summary>
    /// Null before Awake, and after OnDestroy or failed patching, so every patch checks it first.
    /// </summary>
    static Plugin? instance;
    Harmony? patches;
    UIOverlayVariable? rowPanel;
    GameObject? launcher;
    bool openingList;
    BuildingCity? hovered;
    /// <summary>
    /// Text this plugin last displayed with a reason. It counts as ours only while the tooltip
    /// label still equals it.
    /// </summary>
    string? tooltipText;
    HoverVisibility hoverVisibility;
    /// <summary>
    /// Filled by the BuildingWarning postfix when the game's own warning tooltip is recognised for
    /// a building.
    /// </summary>
    Building? nativeWarningOwner;
    string? nativeWarningText;
    bool emptyOutputWarning;
    bool gamepad;
    /// <summary>
    /// Recorded by the WorkerCount postfix so later frames can keep placing, or hand back, the
    /// game's worker tooltip.
    /// </summary>
    BuildingCity? workerCountBuilding;
    string? workerCountText;
    float nextRefresh;
    BuildingCity? selected;
    GameObject? row;
    TextMeshProUGUI? label;

    /// <summary>
    /// Acts only for the city whose row is live, since a stale launcher delegate may carry an older
    /// city. The open overlay must close successfully and stay closed before a fresh "Blocked
    /// Buildings" overlay with no elements is built.
    /// </summary>
    void OpenBlockedList(BuildingCity? source)
    {
        if (source == null || selected != source || rowPanel == null)
        {
            return;
        }

        OverlayManager overlay = OverlayManager.Instance;
        if (!overlay.IsOpen() || !overlay.CloseOverlay(false) || overlay.IsOpen())
        {
            return;
        }

        // Makes the BuildingPanel postfix release the row instead of attaching one while the list
        // overlay is generated. The finally block resets the flag even if opening throws.
        openingList = true;
        try
        {
            overlay.OverlayVariable(source, new List<UIBuildingOverlayElement>(), "Blocked Buildings");
            BlockedBuildingsList.Open(overlay.GetOverlaySelection());
        }
        finally
        {
            openingList = false;
        }
    }

    /// <summary>
    /// A different panel regenerating must not drop the row owned by this one.
    /// </summary>
    void ReleasePanelRow(UIOverlayVariable panel)
    {
        if (rowPanel == panel)
        {
            ReleaseRow();
        }
    }

    /// <summary>
    /// Objects are deactivated before Destroy, which completes later, so they vanish this frame.
    /// All fields are reset so LateUpdate and UpdateRow see no row.
    /// </summary>
    void ReleaseRow()
    {
        if (launcher != null)
        {
            launcher.SetActive(false);
            Destroy(launcher);
            launcher = null;
        }

        if (row != null)
        {
            row.SetActive(false);
            Destroy(row);
        }

        rowPanel = null;
        row = null;
        label = null;
        selected = null;
    }

    /// <summary>
    /// If any patch class fails, the patches already applied are removed, the plugin is disabled
    /// and the exception is rethrown to the loader.
    /// </summary>
    void Awake()
    {
        instance = this;
        patches = new Harmony(Id);
        try
        {
            patches.PatchAll(typeof(BuildingWarning));
            patches.PatchAll(typeof(BuildingPanel));
            patches.PatchAll(typeof(WorldBuildingPanel));
            patches.PatchAll(typeof(WorkerCount));
            Logger.LogInfo("Production Bottlenecks ready.");
        }
        catch (Exception)
        {
            patches.UnpatchSelf();
            instance = null;
            enabled = false;
            throw;
        }
    }

    /// <summary>
    /// Requires workerCountBuilding to be set. The anchor is the building's screen point when it
    /// lies in front of the camera (z &gt; 0), and the gamepad cursor otherwise. The size is the
    /// label's preferred size plus 20 by 10 padding, scaled by the frame's lossy scale. The result
    /// is placed 24 scaled units below the anchor inside the safe area.
    /// </summary>
    void PlaceWorkerCount(TooltipManager tip)
    {
        Vector2 anchor = GamepadManager.Instance.GetCursorPosition();
        Camera camera = GameCamera.Instance != null ? GameCamera.Instance.GetCamera() : null!;
        if (camera != null)
        {
            Vector3 target = camera.WorldToScreenPoint(workerCountBuilding!.transform.position);
            if (target.z > 0f)
            {
                anchor = target;
            }
        }

        TextMeshProUGUI text = TooltipLabel(tip);
        Vector3 scale = TooltipFrame(tip).lossyScale;
        (float, float) size = ((text.preferredWidth + 20f) * scale.x, (text.preferredHeight + 10f) * scale.y);
        Rect area = Screen.safeArea;
        (float x, float y) = HoverTooltip.FitBelowFocus(
            (anchor.x, anchor.y - (24f * SettingsManager.Instance.GetUIScaling())), size,
            (area.xMin, area.yMin, area.xMax, area.yMax), anchor.y);
        tip.transform.position = new Vector3(x, y, tip.transform.position.z);
    }

    /// <summary>
    /// When the tooltip still shows the recorded text for the same building: with a gamepad it is
    /// re-placed and the record is kept; with a mouse it is handed back to mouse-following at the
    /// top-left anchor. If the building changed, following stops. Every path except the gamepad one
    /// forgets the record.
    /// </summary>
    void RefreshWorkerCount(BuildingCity? target, bool usingGamepad)
    {
        if (workerCountText == null)
        {
            return;
        }

        TooltipManager tip = TooltipManager.Instance;
        if (tip != null && tip.IsOpen() && TooltipLabel(tip).text == workerCountText)
        {
            if (target != null && target == workerCountBuilding)
            {
                if (usingGamepad)
                {
                    PlaceWorkerCount(tip);
                    return;
                }

                tip.FollowMouse();
                tip.SetAnchor(TooltipManager.AnchorPresets.TopLeftCorner);
                tip.Display(workerCountText, Vector3.zero, true);
            }
            else
            {
                tip.StopFollowMouse();
            }
        }

        workerCountText = null;
        workerCountBuilding = null;
    }

    /// <summary>
    /// Raycasts are turned off on the row so it does not swallow clicks on the panel. The launcher
    /// captures this city, which OpenBlockedList checks against selected.
    /// </summary>
    void AttachRow(UIOverlayVariable panel, BuildingCity city)
    {
        ReleaseRow();
        GameObject text = Resources.Load<GameObject>("UI/OverlayElementText");
        if (text == null)
        {
            return;
        }

        row = Instantiate(text, panel.transform);
        label = row.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label == null)
        {
            ReleaseRow();
            return;
        }

        foreach (Graphic graphic in row.GetComponentsInChildren<Graphic>(true))
        {
            graphic.raycastTarget = false;
        }

        launcher = BlockedBuildingsList.AddLauncher(panel.transform, delegate { OpenBlockedList(city); });

        rowPanel = panel;
        selected = city;
        UpdateRow();
    }

    /// <summary>
    /// A null status hides the row. The label is written only when its text differs, so an
    /// unchanged status leaves it alone.
    /// </summary>
    void UpdateRow()
    {
        string? text = selected != null ? ProductionStatus.ReadStyled(selected, RowIcon, name => ResourceIcon.Glyph(label, name), true) : null;
        if (text != null && label!.text != text)
        {
            label.text = text;
        }

        if (row!.activeSelf != (text != null))
        {
            row.SetActive(text != null);
        }
    }

    /// <summary>
    /// Once the game is not loaded or is unloading, all hover state is dropped. A building counts
    /// as hovered only while the managers exist and the world is interactable.
    /// </summary>
    void LateUpdate()
    {
        GameManager game = GameManager.Instance;
        if (game == null || !game.IsGameLoaded() || game.IsUnloading())
        {
            ClearTooltip();
            RefreshWorkerCount(null, false);
            hovered = null;
            hoverVisibility = default;
            return;
        }

        UIManager ui = UIManager.Instance;
        CityManager city = CityManager.Instance;
        BuildingCity? target = ui != null
            && city != null
            && OverlayManager.Instance != null
            && PauseMenuManger.Instance != null
            && ui.IsWorldInteractable()
            ? city.GetHighlightedBuilding()
            : null;
        bool usingGamepad = GamepadManager.Instance != null && GamepadManager.Instance.IsGamepadInUse();
        RefreshWorkerCount(target, usingGamepad);
        // A change of building or input mode releases our tooltip. Visibility tracking restarts
        // when the building changed or our tooltip was on screen, so an earlier dismissal does not
        // carry over.
        bool changedTarget = target != hovered || gamepad != usingGamepad;
        if (changedTarget || (target == null && tooltipText != null))
        {
            bool nativeTooltip = ClearTooltip();
            if (target != hovered || nativeTooltip)
            {
                hoverVisibility = default;
            }

            hovered = target;
            gamepad = usingGamepad;
        }

        if (!usingGamepad && tooltipText != null)
        {
            FitMouseTooltip();
        }

        // Example: hovering at unscaled time 1.0 sets nextRefresh to 1.2, and frames before 1.2
        // skip rereading unless the target changes.
        if (!changedTarget && Time.unscaledTime < nextRefresh)
        {
            return;
        }

        nextRefresh = Time.unscaledTime + 0.2f;

        // The row updates only while its panel is visible.
        if (row != null && label != null && row.transform.parent.gameObject.activeInHierarchy)
        {
            UpdateRow();
        }

        if (target != null)
        {
            UpdateTooltip(ProductionStatus.ReadStyled(target, TooltipIcon, TooltipGlyph, true));
        }
    }

    string RowIcon(Sprite sprite) => ResourceIcon.Tag(label, sprite);

    /// <summary>
    /// Acts only while the tooltip shows our text and its frame is active. The cursor height serves
    /// as the focus, and the tooltip is moved only when fitting changes its position.
    /// </summary>
    void FitMouseTooltip()
    {
        TooltipManager tip = TooltipManager.Instance;
        if (tip == null || !tip.enabled || !tip.IsOpen() || TooltipLabel(tip).text != tooltipText)
        {
            return;
        }

        RectTransform frame = TooltipFrame(tip);
        if (!frame.gameObject.activeInHierarchy)
        {
            return;
        }

        Vector3 origin = tip.transform.position;
        Vector2 size = Vector2.Scale(frame.rect.size, frame.lossyScale);
        Rect area = Screen.safeArea;
        (float x, float y) = HoverTooltip.FitBelowFocus(
            (origin.x, origin.y), (size.x, size.y), (area.xMin, area.yMin, area.xMax, area.yMax),
            GamepadManager.Instance.GetCursorPosition().y);
        if (x != origin.x || y != origin.y)
        {
            tip.transform.position = new Vector3(x, y, origin.z);
        }
    }

    /// <summary>
    /// Builds glyphs against the tooltip label so they match its font. Returns null without a
    /// tooltip manager.
    /// </summary>
    string? TooltipGlyph(string name)
    {
        TooltipManager tip = TooltipManager.Instance;
        return tip != null ? ResourceIcon.Glyph(TooltipLabel(tip), name) : null;
    }

    string? TooltipIcon(Sprite sprite)
    {
        TooltipManager tip = TooltipManager.Instance;
        return tip != null ? ResourceIcon.Tag(TooltipLabel(tip), sprite) : null;
    }

    /// <summary>
    /// Observe runs before the early exits, so every refresh feeds dismissal tracking. A refresh
    /// without a reason, without owned text and without a native warning for this building leaves
    /// the tooltip alone.
    /// </summary>
    void UpdateTooltip(string? reason)
    {
        TooltipManager tip = TooltipManager.Instance;
        if (tip == null)
        {
            return;
        }

        bool open = tip.IsOpen();
        bool suppress = hoverVisibility.Observe(reason, open);
        if (reason == null && tooltipText == null && nativeWarningOwner != hovered)
        {
            return;
        }

        string? visible = open ? TooltipLabel(tip).text : null;
        if (visible != tooltipText)
        {
            tooltipText = null;
        }

        // True when the player closed the tooltip while the reason stayed the same. It stays
        // closed until the reason changes.
        if (suppress)
        {
            return;
        }

        string? next = HoverTooltip.NextText(hovered!.GetTitle(), reason, visible, tooltipText, nativeWarningOwner == hovered ? nativeWarningText : null, emptyOutputWarning);
        if (next == null)
        {
            return;
        }

        tip.StopFollowMouse();
        // A reason is anchored bottom-left. A restored plain title is anchored top-left.
        tip.SetAnchor(reason == null
            ? TooltipManager.AnchorPresets.TopLeftCorner
            : TooltipManager.AnchorPresets.BottomLeftCorner);
        Vector3 position = Vector3.zero;
        if (gamepad)
        {
            position = GamepadManager.Instance.GetCursorPosition();
            position.y -= 24f * SettingsManager.Instance.GetUIScaling();
        }
        else
        {
            tip.FollowMouse();
        }

        // A restored plain title is not marked as ours, so a later refresh does not treat it as
        // owned.
        tooltipText = reason == null ? null : next;
        tip.Display(next, position, false);
        hoverVisibility.Observe(reason, tip.IsOpen()); // Record the presented effect, not the request.
    }

    /// <summary>
    /// Returns whether our text was on screen, and stops mouse-following only then. Ownership is
    /// forgotten in every case.
    /// </summary>
    bool ClearTooltip()
    {
        TooltipManager tip = TooltipManager.Instance;
        bool owned = tooltipText != null && tip != null && tip.IsOpen() && TooltipLabel(tip).text == tooltipText;
        if (owned)
        {
            tip!.StopFollowMouse();
        }

        tooltipText = null;
        return owned;
    }

    void OnDestroy()
    {
        ClearTooltip();
        ReleaseRow();
        patches?.UnpatchSelf();
        instance = null;
    }

    /// <summary>
    /// Attaches a row only when the original Generate ran, the list is not being opened and the
    /// building is a city. Otherwise this panel's row is released.
    /// </summary>
    [HarmonyPatch(typeof(UIOverlayVariable), nameof(UIOverlayVariable.Generate), new[] { typeof(Building), typeof(List<UIBuildingOverlayElement>), typeof(string) })]
    static class BuildingPanel
    {
        static void Postfix(UIOverlayVariable __instance, Building building, bool __runOriginal)
        {
            if (Plugin.instance == null)
            {
                return;
            }

            if (__runOriginal && !Plugin.instance.openingList && building is BuildingCity city)
            {
                Plugin.instance.AttachRow(__instance, city);
            }
            else
            {
                Plugin.instance.ReleasePanelRow(__instance);
            }
        }
    }

    /// <summary>
    /// World buildings reuse the panel, so any city row on it must go.
    /// </summary>
    [HarmonyPatch(typeof(UIOverlayVariable), nameof(UIOverlayVariable.Generate), new[] { typeof(BuildingWorld), typeof(List<UIBuildingOverlayElement>), typeof(string) })]
    static class WorldBuildingPanel
    {
        static void Postfix(UIOverlayVariable __instance)
        {
            if (Plugin.instance != null)
            {
                Plugin.instance.ReleasePanelRow(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(UIBuildingWarnings), nameof(UIBuildingWarnings.UIBuildingOnMouseEnter))]
    static class BuildingWarning
    {
        /// <summary>
        /// Each hover clears the previous record. The label is then matched against the game's
        /// localized strings to find which warning is shown: a missing resource with its name, bad
        /// weather, or full storage for producers.
        /// </summary>
        static void Postfix(Building building, LocalizedString ___stringMissing, LocalizedString ___stringStorageFull, LocalizedString ___stringBadWeather, bool __runOriginal)
        {
            if (Plugin.instance == null)
            {
                return;
            }

            Plugin.instance.nativeWarningOwner = null;
            Plugin.instance.nativeWarningText = null;
            Plugin.instance.emptyOutputWarning = false;
            TooltipManager tip = TooltipManager.Instance;
            if (!__runOriginal || building == null || building.IsOutside() || tip == null || !tip.IsOpen())
            {
                return;
            }

            string text = TooltipLabel(tip).text;
            ResourceType resource = building.GetMissingResource();
            ResourceData? data = resource != ResourceType.None && RaceManager.Instance != null
                ? RaceManager.Instance.GetResourceData(resource) : null;
            bool shown = data != null && text == ___stringMissing.GetLocalizedString(data.GetName())
                || building.GetWeatherRestriction() != Weather.WeatherTypes.None
                && text == ___stringBadWeather.GetLocalizedString();
            if (!shown && building.IsProducer() && text == ___stringStorageFull.GetLocalizedString())
            {
                ResourceStorage storage = building.GetStorage();
                int[]? spaces = storage != null ? storage.GetStorageSpaces() : null;
                ResourceType stored = building.GetResource();
                // The unsigned cast rejects negative and too-large resource indices in one
                // comparison. Storage counts as full only when there is no space left for the
                // stored resource.
                if (spaces != null && (uint)stored < (uint)spaces.Length && storage!.SpaceForResource(stored, false) <= 0)
                {
                    shown = true;
                    // Marks outputs that are None or have zero capacity. NextText lets such a
                    // warning be replaced by the plain title.
                    Plugin.instance.emptyOutputWarning = stored == ResourceType.None || storage.GetStorageSpace(stored) == 0;
                }
            }

            if (shown)
            {
                Plugin.instance.nativeWarningOwner = building;
                Plugin.instance.nativeWarningText = text;
            }
        }
    }

    /// <summary>
    /// Active only when a gamepad is in use. Priority.Last runs this prefix after other prefixes.
    /// It sets the anchor before the game displays the count, and the postfix records the text and
    /// repositions it.
    /// </summary>
    [HarmonyPatch(typeof(GameInputManager), nameof(GameInputManager.DisplayWorkerAmount))]
    static class WorkerCount
    {
        [HarmonyPriority(Priority.Last)]
        static void Prefix(BuildingCity __0, bool __runOriginal, out bool __state)
        {
            TooltipManager tip = TooltipManager.Instance;
            __state = __runOriginal && Plugin.instance != null && __0 != null && tip != null && GamepadManager.Instance != null && GamepadManager.Instance.IsGamepadInUse();
            if (!__state)
            {
                return;
            }

            tip!.StopFollowMouse();
            tip.SetAnchor(TooltipManager.AnchorPresets.BottomLeftCorner);
        }

        static void Postfix(BuildingCity __0, bool __state, bool __runOriginal)
        {
            if (!__state || !__runOriginal)
            {
                return;
            }

            TooltipManager tip = TooltipManager.Instance!;
            if (!tip.IsOpen())
            {
                return;
            }

            Plugin.instance!.workerCountBuilding = __0;
            Plugin.instance.workerCountText = TooltipLabel(tip).text;
            Plugin.instance.PlaceWorkerCount(tip);
        }
    }
}

/// <summary>
/// Observe returns true after the tooltip closes while the reason stays the same. For example, "A"
/// open gives false, then "A" closed gives true, and it stays true until the reason changes or
/// becomes null.
/// </summary>
internal struct HoverVisibility
{
    string? lastReason;
    bool wasOpen;
    bool dismissed;

    internal bool Observe(string? reason, bool open)
    {
        if (reason != lastReason || reason == null)
        {
            dismissed = false; // A new hover or prompt belongs to a new decision.
        }
        else if (wasOpen && !open)
        {
            dismissed = true;
        }

        lastReason = reason;
        wasOpen = open;
        return dismissed;
    }
}

internal static class HoverTooltip
{
    /// <summary>Keeps the visible body where it was composed, preferring below the focus.</summary>
    internal static (float X, float Y) FitBelowFocus((float X, float Y) anchor, (float W, float H) size, (float Left, float Bottom, float Right, float Top) area, float focusY)
    {
        // Centres the tooltip on anchor.X and clamps it to the area, with the left edge winning
        // when it is wider. Example: area 0 to 1920, width 400, anchor X 1800 gives left 1520 and
        // centre 1720.
        float left = Math.Max(area.Left, Math.Min(anchor.X - size.W / 2f, area.Right - size.W));
        float y = anchor.Y;
        // Y is treated as the top edge. If the tooltip would pass the bottom, it flips above the
        // focus by mirroring the anchor offset. Example: anchor 60, focus 84, height 100 gives 84
        // + 24 + 100 = 208, then clamped between bottom plus height and the top.
        if (y - size.H < area.Bottom)
        {
            y = focusY + (focusY - anchor.Y) + size.H;
        }

        return (left + size.W / 2f, Math.Min(area.Top, Math.Max(y, area.Bottom + size.H)));
    }

    /// <summary>Owns only a vacant tip or its own reason, not the game's city prompt.</summary>
    internal static string? NextText(string title, string? reason, string? visible, string? owned, string? nativeWarning = null, bool emptyOutputWarning = false)
    {
        if (visible != null && visible != title && visible != owned && visible != nativeWarning)
        {
            return null; // A wholly unrelated prompt still has priority.
        }

        if (reason == null)
        {
            // With no reason, the plain title is restored only over our own text, or over a native
            // warning flagged as empty output. Otherwise nothing changes.
            return visible == null || visible != owned && (!emptyOutputWarning || visible != nativeWarning) ? null : title;
        }

        string next = title + "\n" + reason;
        // Returning null avoids redisplaying identical text.
        return next == visible ? null : next;
    }
}
