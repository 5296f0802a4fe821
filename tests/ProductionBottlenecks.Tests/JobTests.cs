/*
 * One test a job of the plug-in, each started as the program starts and asserting what the player
 * would see.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ProductionBottlenecks.Tests
{
    public sealed class JobTests : Host
    {
        private const string Id = "sfk.productionbottlenecks";

        [Fact]
        public void LoadingWritesTheSettingsAppliesThePatchesAndUnloadingRemovesThem()
        {
            Application.version = "0.9.1";
            Load();

            // Splitting on newlines lets the test check the log lines in order: the version notice
            // first, then the ready message.
            string[] log = Log.ToString().Split('\n');
            Assert.Contains("untested", log[0]);
            Assert.Contains("Production Bottlenecks ready.", log[1]);
            string settings = File.ReadAllText(ConfigFile);
            // Every section and default listed here must be written to the settings file on the
            // first load; Set uses the same section and key names elsewhere.
            foreach (string key in new[] { "[Warning Locations]", "MouseHover = true", "ControllerWorldFocus = true",
                "BuildingPanel = true", "BlockedBuildingsLauncher = true", "[Blocked Buildings]", "RowAction = FocusMap",
                "[Blocker Filters]", "MissingResources = true", "NoWorker = true", "FullOutput = true",
                "EmptyTaskQueue = true", "Weather = true", "GenericWarnings = true" })
                Assert.Contains(key, settings);
            // Counts the patched methods whose owners include Id; exactly four must be patched
            // under this id.
            Assert.Equal(4, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Id)));
            var farm = Unstaffed("Farm", 0f);
            farm.GetComponent<UIBuildingOverlay>().Open(false, "");
            Engine.Frame();
            Assert.Equal(3, OverlayManager.Instance.GetOverlaySelection().childCount);

            // Destroying the plug-in must undo its work after one frame: no patches remain under
            // Id, and the overlay keeps only the game's own child.
            Object.Destroy(Plugin);
            Engine.Frame();
            Assert.False(Harmony.HasAnyPatches(Id));
            Assert.Equal(1, OverlayManager.Instance.GetOverlaySelection().childCount);

            // Clearing the log makes the next "untested" check read the line written by the second
            // Load rather than the first.
            Log.GetStringBuilder().Clear();
            Application.version = "0.8.x";
            Load();
            Assert.Contains("untested", Log.ToString().Split('\n')[0]);
        }

        [Fact]
        public void HoveringABlockedBuildingWithTheMouseShowsWhyItFollowsTheMouseInsideTheSafeArea()
        {
            var farm = Unstaffed("Farm", 0f);
            Load();

            Hover(farm);
            Assert.Equal("Farm\n<sprite name=\"IconWorking\"> No worker assigned", TooltipText);
            // A pointer at x 1910 of a 1920-wide screen pushes the tooltip left until its frame's
            // right edge meets the screen edge. For example, a 300-wide frame is centred at 1920 −
            // 150 = 1770, while y still follows the pointer at 500.
            Input.pointer = new Vector2(1910f, 500f);
            Engine.Frame();
            RectTransform frame = (RectTransform)Tip.transform.Find("Frame");
            Assert.Equal(1920f - frame.rect.width / 2f, Tip.transform.position.x, 2);
            Assert.Equal(500f, Tip.transform.position.y, 2);
        }

        [Fact]
        public void FocusingABlockedBuildingWithAControllerFixesTheWarningBelowTheCursor()
        {
            var farm = Unstaffed("Farm", 0f);
            Load();
            // With a gamepad and uiScaling 2, the warning hangs 48 units below the building's
            // screen point.
            SettingsManager.Instance.uiScaling = 2f;
            Input.gamepadInUse = true;

            Hover(farm);
            Assert.Equal("Farm\n<sprite name=\"IconWorking\"> No worker assigned", TooltipText);
            Vector2 cursor = ScreenPoint(farm);
            Assert.Equal(cursor.y - 48f, Tip.transform.position.y, 2);
            // Moving the virtual cursor 300 units up must not move the tooltip, because it stays
            // tied to the building rather than the cursor.
            Input.virtualCursor = cursor + new Vector2(0f, 300f);
            Engine.Frame();
            Assert.Equal(cursor.y - 48f, Tip.transform.position.y, 2);

            // After turning off ControllerWorldFocus, a fresh leave and hover shows only the
            // game's title.
            Set("Warning Locations", "ControllerWorldFocus", false);
            Leave(farm);
            Hover(farm);
            Assert.Equal("Farm", TooltipText);
        }

        [Fact]
        public void TheGamesOwnWarningsAreReplacedByTheReason()
        {
            BuildingCity[] buildings = SmallCity();
            var mine = City.Place<BuildingCity>("Mine", new Vector2(2f, 0f));
            mine.producer = true;
            mine.resource = ResourceType.Stone;
            Load();

            Hover(buildings[0]);
            Assert.Equal("Sawmill\n<sprite name=\"Wood\"> Needs 1 Wood", TooltipText);
            Leave(buildings[0]);
            Hover(buildings[1]);
            Assert.Equal("Woodcutter\n<sprite name=\"Wood\"> Output storage full", TooltipText);
            Leave(buildings[1]);
            Hover(buildings[3]);
            Assert.Equal("Quarry\nWaiting for better weather", TooltipText);
            Leave(buildings[3]);
            // The game warns of a full store for an output slot with no room at all; the plug-in
            // finds nothing wrong and gives the title back.
            mine.GetComponent<SuperFantasyKingdom.Clickable.UIBuildingOverlay>().OnPointerEnter(
                new UnityEngine.EventSystems.PointerEventData(null) { position = ScreenPoint(mine) });
            // Right after the enter event, the game's own warning is still shown; the plug-in
            // replaces it only on the next frame.
            Assert.Equal("Storage full", TooltipText);
            Engine.Frame();
            Assert.Equal("Mine", TooltipText);
        }

        [Fact]
        public void InspectingABuildingAddsTheStatusLineThatFollowsIt()
        {
            var farm = Unstaffed("Farm", 0f);
            // The forest is a BuildingWorld; opening its panel leaves zero children, so neither a
            // status line nor a launcher is added to it.
            var forest = City.Place<BuildingWorld>("Forest", new Vector2(3f, 0f));
            Load();

            farm.GetComponent<UIBuildingOverlay>().Open(false, "");
            Engine.Frame();
            // Child 1 is the status line. It is hidden and shown again in place within the 0.25 s
            // waited as the farm gains and loses its possible worker.
            Transform line = OverlayManager.Instance.GetOverlaySelection().GetChild(1);
            Assert.Equal("<sprite name=\"IconWorking\"> No worker assigned", line.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            farm.possibleWorkers = 1;
            Wait(0.25f);
            Assert.False(line.gameObject.activeSelf);
            farm.possibleWorkers = 0;
            Wait(0.25f);
            Assert.True(line.gameObject.activeSelf);

            forest.GetComponent<UIBuildingOverlay>().Open(false, "");
            Engine.Frame();
            Assert.Equal(0, OverlayManager.Instance.GetOverlaySelection().childCount);

            // The BuildingPanel setting is checked when the panel opens again, without reloading
            // the plug-in.
            Set("Warning Locations", "BuildingPanel", false);
            farm.GetComponent<UIBuildingOverlay>().Open(false, "");
            Engine.Frame();
            // The game's worker line and the launcher, no status line.
            Assert.Equal(2, OverlayManager.Instance.GetOverlaySelection().childCount);
        }

        [Fact]
        public void TheBlockedBuildingsListOpensFromThePanelWithARowPerBlockedBuilding()
        {
            var buildings = SmallCity();
            Load();

            List list = OpenList(buildings[2]);
            // Each row reads title|icon|reason. Reasons without a resource icon leave the middle
            // field empty, and the farm's title carries a tinted coordinate suffix.
            Assert.Equal(new[]
            {
                "Sawmill|<sprite name=\"Wood\">|Needs 1 Wood",
                "Woodcutter|<sprite name=\"Wood\">|Output storage full",
                "Farm  <color=#FFE0AA>(0, 2)</color>|<sprite name=\"IconWorking\">|No worker assigned",
                "Quarry||Waiting for better weather",
                "Bakery||Queue a task",
                "Outpost||Idle"
            }, list.Rows);
            Assert.False(list.Notice.gameObject.activeInHierarchy);
            Assert.Equal("Select a building to visit.", list.Hint.text);
            Assert.Null(OverlayManager.Instance.GetOverlaySelection().Find("Blocked Buildings"));

            // Back closes the whole overlay and empties it instead of returning to the building's
            // panel.
            list.Root.Find("Footer/Back").GetComponent<Button>().onClick.Invoke();
            Engine.Frame();
            Assert.False(OverlayManager.Instance.IsOpen());
            Assert.Equal(0, OverlayManager.Instance.GetOverlaySelection().childCount);
        }

        [Fact]
        public void ChoosingARowVisitsItsBuilding()
        {
            var buildings = SmallCity();
            Load();

            // With FocusMap, the quarry's row moves the camera to (2, 2) at z −10 and closes the
            // overlay. With OpenInspection, the sawmill's row moves it to (−4, 2) and opens the
            // sawmill's panel.
            OpenList(buildings[0]).Row(3).onClick.Invoke();
            Assert.Equal(new Vector3(2f, 2f, -10f), GameCamera.Instance.transform.position);
            Assert.False(OverlayManager.Instance.IsOpen());

            Set("Blocked Buildings", "RowAction", BlockedBuildingAction.OpenInspection);
            OpenList(buildings[0]).Row(0).onClick.Invoke();
            Assert.Equal(new Vector3(-4f, 2f, -10f), GameCamera.Instance.transform.position);
            Assert.True(OverlayManager.Instance.IsOpen());
            Assert.Equal("Sawmill", OverlayManager.Instance.transform.Find("Frame/HeaderContainer/Header").GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        }

        [Fact]
        public void WithAControllerAVisitHighlightsTheBuildingOrOpensItsPanelWhenNoPointIsClear()
        {
            var buildings = SmallCity();
            var shed = City.Place<BuildingCity>("Shed", new Vector2(2.3f, 2.3f));
            Load();
            Input.gamepadInUse = true;

            // With a controller, visiting the sawmill highlights it and leaves the overlay closed.
            OpenList(buildings[0]).Row(0).onClick.Invoke();
            Assert.Same(buildings[0], City.GetHighlightedBuilding());
            Assert.False(OverlayManager.Instance.IsOpen());

            // The shed covers every point of the quarry that the visit could use.
            shed.GetComponent<BoxCollider2D>().size = new Vector2(2f, 2f);
            OpenList(buildings[0]).Row(3).onClick.Invoke();
            // Once no point of the quarry is clear, it is not highlighted and the overlay opens
            // instead.
            Assert.NotSame(buildings[3], City.GetHighlightedBuilding());
            Assert.True(OverlayManager.Instance.IsOpen());
        }

        [Fact]
        public void ARowWhoseBuildingRecoveredOrLeftRefreshesTheListInsteadOfVisiting()
        {
            var buildings = SmallCity();
            Load();

            List list = OpenList(buildings[0]);
            // Two rows go stale: the quarry's weather clears, and the sawmill leaves the city.
            buildings[3].weatherRestriction = 0;
            list.Row(3).onClick.Invoke();
            Engine.Frame();
            City.GetBuildings().Remove(buildings[0]);
            list.Row(0).onClick.Invoke();
            Engine.Frame();

            // Neither stale click moved the camera from the origin or closed the list. Instead,
            // the list dropped from six rows to four.
            Assert.Equal(new Vector3(0f, 0f, -10f), GameCamera.Instance.transform.position);
            Assert.True(OverlayManager.Instance.IsOpen());
            Assert.Equal(4, list.Rows.Length);
            Assert.DoesNotContain(list.Rows, row => row.StartsWith("Quarry") || row.StartsWith("Sawmill"));
        }

        [Fact]
        public void TheWorkerCountStaysUnderTheBuildingWhileTheControllerIsOnIt()
        {
            var farm = Unstaffed("Farm", 0f);
            Load();
            Input.gamepadInUse = true;
            Hover(farm);

            // The worker count appears 24 units below the farm's screen point. Moving the camera 1
            // unit right shifts the tooltip 100 units left on the next frame, so the tooltip
            // follows the building.
            GameInputManager.Instance.DisplayWorkerAmount(farm);
            Vector2 below = ScreenPoint(farm) - new Vector2(0f, 24f);
            Assert.Equal("Workers 0/2", TooltipText);
            Assert.Equal(below, (Vector2)Tip.transform.position);
            GameCamera.Instance.SetPosition(new Vector3(1f, 0f, 0f));
            Engine.Frame();
            Assert.Equal(below - new Vector2(100f, 0f), (Vector2)Tip.transform.position);

            // Once the gamepad is dropped, within 0.1 s the same text follows the mouse pointer
            // exactly.
            Input.gamepadInUse = false;
            Input.pointer = new Vector2(700f, 300f);
            Wait(0.1f);
            Assert.Equal("Workers 0/2", TooltipText);
            Assert.Equal(Input.pointer, (Vector2)Tip.transform.position);
        }

        [Fact]
        public void TheSteppedEdgeShowsWhilePressedAndOnTintedRowsWhileHighlightedOrSelected()
        {
            var buildings = SmallCity();
            Load();
            buildings[0].GetComponent<UIBuildingOverlay>().Open(false, "");
            Engine.Frame();
            var launcher = OverlayManager.Instance.GetOverlaySelection().Find("Blocked Buildings").GetComponent<Button>();
            Image launcherEdge = launcher.transform.Find("Active edge").GetComponent<Image>();
            var pointer = new PointerEventData(EventSystem.current);

            // The launcher's edge shows only while it is pressed, not while hovered. A row's edge
            // shows while hovered and again while selected.
            Assert.False(launcherEdge.enabled);
            launcher.OnPointerEnter(pointer);
            Assert.False(launcherEdge.enabled);
            launcher.OnPointerDown(pointer);
            Assert.True(launcherEdge.enabled);
            launcher.OnPointerUp(pointer);
            Assert.False(launcherEdge.enabled);

            Button row = OpenList(buildings[0]).Row(1);
            Image rowEdge = row.transform.Find("Active edge").GetComponent<Image>();
            Assert.False(rowEdge.enabled);
            row.OnPointerEnter(pointer);
            Assert.True(rowEdge.enabled);
            row.OnPointerExit(pointer);
            Assert.False(rowEdge.enabled);
            EventSystem.current.SetSelectedGameObject(row.gameObject);
            Assert.True(rowEdge.enabled);
        }
    }
}
