/*
 * Shows why production buildings are stalled, by hooking the game's UI with Harmony and driving
 * its shared TooltipManager. Awake binds the settings, sets the static instance and only then
 * applies the patches, because every patch body reads that instance and does nothing while it is
 * null. LateUpdate polls the highlighted building each frame, reworks warning text at most every
 * 0.2 seconds, and keeps the hover tooltip and the building-panel row current. The patches record
 * the game's own warning tooltip and worker-count tooltip, and attach or release the panel row and
 * launcher. HoverVisibility remembers when the player closed a warning, and HoverTooltip holds the
 * placement and text-choice rules.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using SuperFantasyKingdom.Weather;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ProductionBottlenecks
{
    /// <summary>
    /// Wraps config entries bound once in the constructor; every getter reads Value on each call,
    /// so edits to the config take effect without rebinding.
    /// </summary>
    internal sealed class BottleneckSettings
    {
        private readonly ConfigEntry<bool> mouseHover;
        private readonly ConfigEntry<bool> controllerFocus;
        private readonly ConfigEntry<bool> buildingPanel;
        private readonly ConfigEntry<bool> listLauncher;
        private readonly ConfigEntry<BlockedBuildingAction> listAction;
        private readonly Dictionary<BlockerKind, ConfigEntry<bool>> filters;

        internal BottleneckSettings(ConfigFile config)
        {
            mouseHover = config.Bind("Warning Locations", "MouseHover", true,
                "Show the mod's warning when pointing at a building with the mouse.");
            controllerFocus = config.Bind("Warning Locations", "ControllerWorldFocus", true,
                "Show the mod's warning on the building focused on the map with a controller.");
            buildingPanel = config.Bind("Warning Locations", "BuildingPanel", true,
                "Show the warning line in a building's inspection panel.");
            listLauncher = config.Bind("Warning Locations", "BlockedBuildingsLauncher", true,
                "Show the Blocked Buildings button in building panels.");
            listAction = config.Bind("Blocked Buildings", "RowAction", BlockedBuildingAction.FocusMap,
                "FocusMap visits the plot and opens its exact inspection panel when controller focus is ambiguous. OpenInspection opens that panel whenever available.");

            filters = new Dictionary<BlockerKind, ConfigEntry<bool>>
            {
                [BlockerKind.MissingResource] = config.Bind("Blocker Filters", "MissingResources", true,
                    "Include ingredient and deposit shortages in Blocked Buildings."),
                [BlockerKind.NoWorker] = config.Bind("Blocker Filters", "NoWorker", true,
                    "Include buildings that need a worker in Blocked Buildings."),
                [BlockerKind.OutputFull] = config.Bind("Blocker Filters", "FullOutput", true,
                    "Include buildings with full output storage in Blocked Buildings."),
                [BlockerKind.EmptyQueue] = config.Bind("Blocker Filters", "EmptyTaskQueue", true,
                    "Include buildings that need a queued task in Blocked Buildings."),
                [BlockerKind.Weather] = config.Bind("Blocker Filters", "Weather", true,
                    "Include weather restrictions in Blocked Buildings."),
                [BlockerKind.Other] = config.Bind("Blocker Filters", "GenericWarnings", true,
                    "Include the generic Idle and Work blocked reasons in Blocked Buildings.")
            };
        }

        /// <summary>
        /// Chooses the controller entry or the mouse entry by the input mode in use this frame.
        /// </summary>
        internal bool ShowWorldWarning(bool usingGamepad) { return (usingGamepad ? controllerFocus : mouseHover).Value; }

        internal bool ShowPanelWarning { get { return buildingPanel.Value; } }
        internal bool ShowListLauncher { get { return listLauncher.Value; } }
        internal BlockedBuildingAction RowAction { get { return listAction.Value; } }

        /// <summary>
        /// A kind with no entry in filters counts as excluded rather than throwing.
        /// </summary>
        internal bool Includes(BlockerKind blocker)
        {
            ConfigEntry<bool> value;
            return filters.TryGetValue(blocker, out value) && value.Value;
        }
    }

    // Reports what is actually blocking a building.
    [BepInPlugin(Id, "Production Bottlenecks", "0.2.11")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin id and the Harmony id, so UnpatchSelf removes only this
        /// add-on's patches.
        /// </summary>
        private const string Id = "sfk.productionbottlenecks";
        private const string TestedVersion = "0.8.071";
        private static Plugin instance;
        private Harmony patches;
        private BottleneckSettings settings;
        /// <summary>
        /// True only while OpenBlockedList builds its own overlay, so the BuildingPanel postfix
        /// does not attach a warning row to the list panel itself.
        /// </summary>
        private bool openingList;
        private UIOverlayVariable rowPanel;
        private GameObject launcher;

        /// <summary>
        /// Acts only if the launcher's building is still the selected one and a row panel exists.
        /// The current overlay must close and none may stay open, or nothing happens. It then
        /// generates an empty variable overlay and fills it with the list; the finally block resets
        /// openingList even if opening throws.
        /// </summary>
        private void OpenBlockedList(BuildingCity source)
        {
            if (source == null || selected != source || rowPanel == null) return;
            OverlayManager overlays = OverlayManager.Instance;
            if (!overlays.IsOpen() || !overlays.CloseOverlay(false) || overlays.IsOpen()) return;
            openingList = true;
            try
            {
                overlays.OverlayVariable(source, new List<UIBuildingOverlayElement>(), "Blocked Buildings");
                BlockedBuildingsList.Open(overlays.GetOverlaySelection(), settings);
            }
            finally { openingList = false; }
        }

        /// <summary>
        /// The building whose hover warning this plugin currently owns; null when the world warning
        /// is off or nothing is highlighted.
        /// </summary>
        private BuildingCity hovered;
        /// <summary>
        /// The warning text last displayed by this plugin, compared with the tooltip label to tell
        /// its own tooltip from the game's.
        /// </summary>
        private string tooltipText;
        private HoverVisibility hoverVisibility;
        /// <summary>
        /// Set by the BuildingWarning postfix when the game's visible tooltip is a known warning
        /// for this building.
        /// </summary>
        private Building nativeWarningOwner;
        private string nativeWarningText;
        private bool emptyOutputWarning;
        private bool gamepad;
        /// <summary>
        /// Recorded by the WorkerCount postfix so LateUpdate can keep that tooltip placed under a
        /// gamepad cursor.
        /// </summary>
        private BuildingCity workerCountBuilding;
        private string workerCountText;
        private float nextRefresh;

        /// <summary>
        /// Releases only when this panel owns the row, so regenerating another panel leaves the
        /// current row alone.
        /// </summary>
        private void ReleasePanelRow(UIOverlayVariable panel)
        {
            if (rowPanel == panel) ReleaseRow();
        }

        /// <summary>
        /// Deactivates before Destroy because Unity destroys at frame end; the object vanishes at
        /// once. Clearing selected also makes a stale launcher callback fail the check in
        /// OpenBlockedList.
        /// </summary>
        private void ReleaseRow()
        {
            if (launcher != null)
            {
                launcher.SetActive(false);
                UnityEngine.Object.Destroy(launcher); launcher = null;
            }
            if (row != null)
            {
                row.SetActive(false);
                UnityEngine.Object.Destroy(row);
            }
            rowPanel = null; row = null; label = null; selected = null;
        }

        /// <summary>
        /// An unparseable game version also logs the warning. If any patch throws, the partial
        /// patches are removed, the instance is cleared, the component is disabled and the error is
        /// rethrown.
        /// </summary>
        private void Awake()
        {
            string gameVersion = Application.version;
            Version installedGame, lastTestedGame = new Version(TestedVersion);
            if (!Version.TryParse(gameVersion, out installedGame) || installedGame > lastTestedGame)
                Logger.LogWarning("Super Fantasy Kingdom " + gameVersion +
                    " is untested for this mod. Last tested on " + TestedVersion +
                    ". If you encounter an issue while playing with this mod, report it at " +
                    "https://issues.example/production-bottlenecks");
            settings = new BottleneckSettings(Config);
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
            catch
            {
                patches.UnpatchSelf();
                instance = null;
                enabled = false;
                throw;
            }
        }

        /// <summary>
        /// Starts at the cursor but uses the building's screen point when the camera sees it in
        /// front (z &gt; 0). Size is the preferred text size plus 20 by 10 padding, times the
        /// frame's world scale, hung 24 UI-scaled units below the point.
        /// </summary>
        private void PlaceWorkerCount(TooltipManager tip)
        {
            Vector2 point = GamepadManager.Instance.GetCursorPosition();
            Camera camera = GameCamera.Instance != null ? GameCamera.Instance.GetCamera() : null;
            if (camera != null)
            {
                Vector3 screenPoint = camera.WorldToScreenPoint(workerCountBuilding.transform.position);
                if (screenPoint.z > 0) point = screenPoint;
            }
            TextMeshProUGUI text = TooltipLabel(tip);
            Vector3 scale = TooltipFrame(tip).lossyScale;
            (float width, float height) = (
                (text.preferredWidth + 20f) * scale.x, (text.preferredHeight + 10f) * scale.y);
            Rect area = Screen.safeArea;
            (float x, float y) = HoverTooltip.FitBelowFocus(
                (point.x, point.y - 24f * SettingsManager.Instance.GetUIScaling()),
                (width, height),
                (area.xMin, area.yMin, area.xMax, area.yMax), point.y);
            tip.transform.position = new Vector3(x, y, tip.transform.position.z);
        }

        /// <summary>
        /// Runs only after the WorkerCount postfix recorded a text, and only while the tooltip
        /// still shows it. With a gamepad on the same building it re-places the tooltip and keeps
        /// the record. With a mouse it re-displays following the mouse once; every other path stops
        /// following and forgets the record.
        /// </summary>
        private void RefreshWorkerCount(BuildingCity target, bool usingGamepad)
        {
            if (workerCountText == null) return;
            TooltipManager tip = TooltipManager.Instance;
            if (tip != null && tip.IsOpen() && TooltipLabel(tip).text == workerCountText)
            {
                if (target != null && target == workerCountBuilding)
                {
                    if (usingGamepad) { PlaceWorkerCount(tip); return; }
                    else
                    {
                        tip.FollowMouse();
                        tip.SetAnchor(TooltipManager.AnchorPresets.topLeft);
                        tip.Display(workerCountText, Vector3.zero, true);
                    }
                }
                else tip.StopFollowMouse();
            }
            workerCountText = null; workerCountBuilding = null;
        }

        /// <summary>
        /// Runs after the game's Update work, so its tooltip changes win for the frame. Unless the
        /// game is loaded and not unloading, all hover state is dropped.
        /// </summary>
        private void LateUpdate()
        {
            if (GameManager.Instance == null || !GameManager.Instance.IsGameLoaded() ||
                GameManager.Instance.IsUnloading())
            {
                ClearTooltip(); RefreshWorkerCount(null, false); hovered = null;
                hoverVisibility = default(HoverVisibility); return;
            }
            UIManager ui = UIManager.Instance;
            CityManager city = CityManager.Instance;
            // A target exists only when every manager is present, the world accepts input and the
            // highlighted building is a BuildingCity.
            BuildingCity target = ui != null && city != null &&
                OverlayManager.Instance != null && PauseMenuManger.Instance != null &&
                ui.IsWorldInteractable() && city.GetHighlightedBuilding() is BuildingCity building
                    ? building : null;
            bool usingGamepad = GamepadManager.Instance != null &&
                GamepadManager.Instance.IsGamepadInUse();
            RefreshWorkerCount(target, usingGamepad);
            BuildingCity ownedTarget = settings.ShowWorldWarning(usingGamepad) ? target : null;
            // A new hover target or a switch between mouse and gamepad counts as a new line and
            // bypasses the 0.2 second throttle.
            bool usingNewLine = ownedTarget != hovered || gamepad != usingGamepad;
            if (usingNewLine || (ownedTarget == null && tooltipText != null))
            {
                bool clearedDismissed = ClearTooltip();
                // With the world warning turned off, if this plugin's warning was on screen for
                // the still-highlighted building, the plain title tooltip is shown again in its
                // place.
                bool native = !settings.ShowWorldWarning(usingGamepad) && clearedDismissed &&
                    hovered != null && hovered == target;
                if (ownedTarget != hovered || clearedDismissed)
                    hoverVisibility = default(HoverVisibility);
                hovered = ownedTarget;
                gamepad = usingGamepad;
                if (native) DisplayTooltip(TooltipManager.Instance, target.GetTitle(), false);
            }
            if (!gamepad && tooltipText != null) FitMouseTooltip();
            if (!usingNewLine && Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.2f;
            // The panel row is refreshed only while its panel is visible.
            if (row != null && label != null && row.transform.parent.gameObject.activeInHierarchy)
                UpdateRow();
            if (ownedTarget != null)
                UpdateTooltip(ProductionStatus.ReadStyled(ownedTarget, TooltipIcon, TooltipGlyph, true));
        }

        private string RowIcon(Sprite sprite) { return ResourceIcon.Tag(label, sprite); }

        // The player can scale the UI while a tooltip is open. Reapply the
        // position with the new size before the next draw.
        private void FitMouseTooltip()
        {
            TooltipManager tip = TooltipManager.Instance;
            if (tip == null || !tip.enabled || !tip.IsOpen() || TooltipLabel(tip).text != tooltipText) return;
            RectTransform frame = TooltipFrame(tip);
            if (!frame.gameObject.activeInHierarchy) return;
            Vector3 at = tip.transform.position;
            Vector2 size = Vector2.Scale(frame.rect.size, frame.lossyScale);
            Rect area = Screen.safeArea;
            (float x, float y) = HoverTooltip.FitBelowFocus(
                (at.x, at.y), (size.x, size.y), (area.xMin, area.yMin, area.xMax, area.yMax),
                GamepadManager.Instance.GetCursorPosition().y);
            if (x != at.x || y != at.y) tip.transform.position = new Vector3(x, y, at.z);
        }

        /// <summary>
        /// Resolves glyphs and sprite tags against the tooltip's own label; returns null when no
        /// TooltipManager exists.
        /// </summary>
        private string TooltipGlyph(string name)
        {
            TooltipManager tip = TooltipManager.Instance;
            return tip != null ? ResourceIcon.Glyph(TooltipLabel(tip), name) : null;
        }
        private string TooltipIcon(Sprite sprite)
        {
            TooltipManager tip = TooltipManager.Instance;
            return tip != null ? ResourceIcon.Tag(TooltipLabel(tip), sprite) : null;
        }

        /// <summary>
        /// Observe updates the dismissed flag first. Nothing is done when there is no reason, no
        /// owned text and no native warning for this building. If the label shows other text, the
        /// owned text is forgotten. After displaying, Observe runs again with the new open state,
        /// so this display is not later read as a close.
        /// </summary>
        private void UpdateTooltip(string reason)
        {
            TooltipManager tip = TooltipManager.Instance;
            if (tip == null) return;
            bool open = tip.IsOpen();
            bool dismissed = hoverVisibility.Observe(reason, open);
            if (reason == null && tooltipText == null &&
                nativeWarningOwner != hovered) return;
            string visible = open ? TooltipLabel(tip).text : null;
            if (visible != tooltipText) tooltipText = null;
            if (dismissed) return;
            string next = HoverTooltip.NextText(hovered.GetTitle(), reason, visible, tooltipText,
                nativeWarningOwner == hovered ? nativeWarningText : null, emptyOutputWarning);
            if (next == null) return;
            DisplayTooltip(tip, next, reason != null);
            hoverVisibility.Observe(reason, tip.IsOpen());
        }

        /// <summary>
        /// Warnings anchor bottom-center and plain titles top-left. With a gamepad the tooltip is
        /// fixed 24 UI-scaled units below the cursor; with a mouse it follows. Only warnings are
        /// recorded in tooltipText.
        /// </summary>
        private void DisplayTooltip(TooltipManager tip, string message, bool warning)
        {
            // Stop any native opening tooltip before choosing its anchor.
            tip.StopFollowMouse();
            tip.SetAnchor(warning ? TooltipManager.AnchorPresets.bottomCenter : TooltipManager.AnchorPresets.topLeft);
            Vector3 position = Vector3.zero;
            if (gamepad)
            {
                position = GamepadManager.Instance.GetCursorPosition();
                position.y -= 24f * SettingsManager.Instance.GetUIScaling();
            }
            else tip.FollowMouse();
            tooltipText = warning ? message : null;
            tip.Display(message, position, false);
        }

        /// <summary>
        /// Returns true only when this plugin's warning was on screen; tooltipText is reset in
        /// every case.
        /// </summary>
        private bool ClearTooltip()
        {
            TooltipManager tip = TooltipManager.Instance;
            bool shown = tooltipText != null && tip != null && tip.IsOpen() && TooltipLabel(tip).text == tooltipText;
            if (shown) tip.StopFollowMouse(); tooltipText = null;
            return shown;
        }

        private void OnDestroy()
        {
            ClearTooltip(); ReleaseRow();
            if (patches != null) patches.UnpatchSelf();
            instance = null;
        }

        /// <summary>
        /// Field accessors for TooltipManager's private label and frame, used to read the shown
        /// text and measure the tooltip.
        /// </summary>
        private static readonly AccessTools.FieldRef<TooltipManager, TextMeshProUGUI>
            TooltipLabel = AccessTools.FieldRefAccess<TooltipManager, TextMeshProUGUI>("text");
        private static readonly AccessTools.FieldRef<TooltipManager, RectTransform>
            TooltipFrame = AccessTools.FieldRefAccess<TooltipManager, RectTransform>("rectTransform");
        private TextMeshProUGUI label;
        private GameObject row;
        private BuildingCity selected;

        /// <summary>
        /// Releases the previous row first, so at most one row and one launcher exist at a time.
        /// </summary>
        private void AttachRow(UIOverlayVariable panel, BuildingCity city)
        {
            ReleaseRow();
            rowPanel = panel; selected = city;
            if (settings.ShowPanelWarning) AttachWarningLine(panel.transform);
            if (settings.ShowListLauncher)
                launcher = BlockedBuildingsList.AddLauncher(panel.transform,
                    delegate { OpenBlockedList(city); });
        }

        /// <summary>
        /// Uses the game's own text element prefab. If the prefab or its label is missing, no row
        /// is kept. Raycasts are turned off so the row never catches clicks.
        /// </summary>
        private void AttachWarningLine(Transform panel)
        {
            GameObject prefab = Resources.Load<GameObject>("UI/OverlayElementText");
            if (prefab == null) return;
            row = UnityEngine.Object.Instantiate(prefab, panel);
            label = row.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label == null)
            {
                row.SetActive(false); UnityEngine.Object.Destroy(row); row = null;
                return;
            }
            foreach (Graphic image in row.GetComponentsInChildren<Graphic>(true)) image.raycastTarget = false;
            UpdateRow();
        }

        /// <summary>
        /// A null status hides the row but leaves its last text. Text is assigned only when it
        /// changes, so an unchanged label is not re-set on every refresh.
        /// </summary>
        private void UpdateRow()
        {
            string status = selected != null && settings.ShowPanelWarning
                ? ProductionStatus.ReadStyled(selected, RowIcon,
                    name => ResourceIcon.Glyph(label, name), true) : null;
            if (status != null && label.text != status) label.text = status;
            if (row.activeSelf != (status != null)) row.SetActive(status != null);
        }

        /// <summary>
        /// Reads the game's private localized strings through Harmony's ___ field injection.
        /// </summary>
        [HarmonyPatch(typeof(UIBuildingWarnings), "UIBuildingOnMouseEnter")]
        private static class BuildingWarning
        {
            private static void Postfix(Building building,
                UnityEngine.Localization.LocalizedString ___stringMissing,
                UnityEngine.Localization.LocalizedString ___stringStorageFull,
                UnityEngine.Localization.LocalizedString ___stringBadWeather, bool __runOriginal)
            {
                if (instance == null) return;
                // Native warning state is reset on every hover, so it always describes the latest
                // building entered.
                instance.nativeWarningOwner = null; instance.nativeWarningText = null;
                instance.emptyOutputWarning = false;
                TooltipManager tip = TooltipManager.Instance;
                if (!__runOriginal || building == null || building.IsOutside() ||
                    tip == null || !tip.IsOpen()) return;
                string text = TooltipLabel(tip).text;
                ResourceType missing = building.GetMissingResource();
                ResourceData resource = missing != ResourceType.none && RaceManager.Instance != null
                    ? RaceManager.Instance.GetResourceData(missing) : null;
                // The game's tooltip counts as a known warning only if its text matches the
                // localized missing-resource or bad-weather message for this building.
                bool nativeWarning = (resource != null && text == ___stringMissing.GetLocalizedString(resource.GetName())) ||
                    (building.GetWeatherRestriction() != WeatherTypes.Clear && text == ___stringBadWeather.GetLocalizedString());
                if (!nativeWarning && building.IsProducer() &&
                    text == ___stringStorageFull.GetLocalizedString())
                {
                    ResourceStorage store = building.GetStorage();
                    int[] spaces = store != null ? store.GetStorageSpaces() : null;
                    ResourceType output = building.GetResource();
                    // The uint cast also rejects a negative output index. A zero capacity, or an
                    // output of None, marks an empty-output warning, which lets NextText return to
                    // the title once the reason clears.
                    if (spaces != null && (uint)output < (uint)spaces.Length &&
                        store.SpaceForResource(output, false) <= 0)
                    {
                        nativeWarning = true;
                        instance.emptyOutputWarning = output == ResourceType.none ||
                            store.GetStorageSpace(output) == 0;
                    }
                }
                if (nativeWarning)
                {
                    instance.nativeWarningOwner = building; instance.nativeWarningText = text;
                }
            }
        }

        /// <summary>
        /// City building panels get the row and launcher unless this plugin is opening its list;
        /// any other result releases this panel's row.
        /// </summary>
        [HarmonyPatch(typeof(UIOverlayVariable), "Generate", typeof(Building), typeof(List<UIBuildingOverlayElement>), typeof(string))]
        private static class BuildingPanel
        {
            private static void Postfix(UIOverlayVariable __instance, Building building,
                bool __runOriginal)
            {
                if (instance == null) return;
                if (__runOriginal && !instance.openingList &&
                    building is BuildingCity city) instance.AttachRow(__instance, city);
                else instance.ReleasePanelRow(__instance);
            }
        }

        /// <summary>
        /// A panel regenerated for a world building drops any city row it held.
        /// </summary>
        [HarmonyPatch(typeof(UIOverlayVariable), "Generate", typeof(BuildingWorld), typeof(List<UIBuildingOverlayElement>), typeof(string))]
        private static class WorldBuildingPanel
        {
            private static void Postfix(UIOverlayVariable __instance)
            {
                if (instance != null) instance.ReleasePanelRow(__instance);
            }
        }

        [HarmonyPatch(typeof(GameInputManager), "DisplayWorkerAmount")]
        private static class WorkerCount
        {
            /// <summary>
            /// Priority.Last lets this prefix see whether earlier prefixes skipped the original.
            /// __state carries the gamepad decision to the postfix, and the anchor is set before
            /// the game displays the count.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(BuildingCity __0, bool __runOriginal, out bool __state)
            {
                TooltipManager tip = TooltipManager.Instance;
                __state = __runOriginal && instance != null && __0 != null && tip != null &&
                    GamepadManager.Instance != null && GamepadManager.Instance.IsGamepadInUse();
                if (!__state) return;
                tip.StopFollowMouse();
                tip.SetAnchor(TooltipManager.AnchorPresets.bottomCenter);
            }

            /// <summary>
            /// Records the count's text and building, then places it under the gamepad cursor.
            /// </summary>
            private static void Postfix(BuildingCity __0, bool __state, bool __runOriginal)
            {
                if (!__state || !__runOriginal) return;
                TooltipManager tip = TooltipManager.Instance;
                if (!tip.IsOpen()) return;
                instance.workerCountBuilding = __0;
                instance.workerCountText = TooltipLabel(tip).text;
                instance.PlaceWorkerCount(tip);
            }
        }
    }

    /// <summary>
    /// Tracks whether the player closed a warning. Example: reason "R" shown, then the tooltip
    /// found closed with "R" unchanged, returns true; it stays true until the reason changes or
    /// becomes null.
    /// </summary>
    internal struct HoverVisibility
    {
        private string lastReason;
        private bool wasOpen, dismissed;

        internal bool Observe(string reason, bool open)
        {
            if (reason != lastReason || reason == null) dismissed = false;
            else if (wasOpen && !open) dismissed = true;
            lastReason = reason; wasOpen = open; return dismissed;
        }
    }

    internal static class HoverTooltip
    {
        // Keep the raised text inside the same visible safe-area rectangle.
        internal static (float x, float y) FitBelowFocus((float x, float y) anchor,
            (float width, float height) size,
            (float left, float bottom, float right, float top) area, float focusY)
        {
            // Centers the box on anchor.x and clamps it inside the area. Example: anchor.x 100,
            // width 300, area 0 to 1920 gives left -50, clamped to 0, returned as center 150.
            float x = Math.Max(area.left, Math.Min(anchor.x - size.width / 2f, area.right - size.width));
            float y = anchor.y;
            // Raise the fixed mouse anchor whole.
            if (y - size.height < area.bottom)
                y = focusY + (focusY - anchor.y) + size.height;
            y = Math.Min(area.top, Math.Max(y, area.bottom + size.height));
            return (x + size.width / 2f, y);
        }

        /// <summary>
        /// Returns the text to display, or null to leave the tooltip alone. Unknown visible text is
        /// never replaced. Without a reason, only this plugin's text, or an empty-output native
        /// warning, falls back to the title. With a reason, it returns the title and the reason
        /// unless that is already shown.
        /// </summary>
        internal static string NextText(string title, string reason, string visible,
            string owned, string nativeWarning = null, bool emptyOutputWarning = false)
        {
            if (visible != null && visible != title && visible != owned &&
                visible != nativeWarning) return null;
            if (reason == null)
            {
                if (visible == null || (visible != owned &&
                    (!emptyOutputWarning || visible != nativeWarning))) return null;
                return title;
            }
            string next = title + "\n" + reason;
            return next == visible ? null : next;
        }
    }
}
