/*
 * The rules the hover warning and the Blocked Buildings list rest on: a warning changed by the
 * game or closed by the player, the list's refresh and selection hand-off, its scrolling and
 * frame, and the Blocker Filters read from the settings file.
 */
using System.IO;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace ProductionBottlenecks.Tests
{
    /// <summary>
    /// These tests exercise the hover warning and the Blocked Buildings list over several frames
    /// and waits, checking how they react to settings changes, game text and city changes.
    /// </summary>
    public sealed class ListTests : Host
    {
        [Fact]
        public void AWarningIsLeftToTheGameOrThePlayerAndGivesTheTitleBackWhenItClears()
        {
            var farm = Unstaffed("Farm", 0f);
            Load();
            Hover(farm);
            string warning = TooltipText;

            // Turning MouseHover off during a hover restores the title on the next frame. Turning
            // it back on restores the same warning without a new hover.
            Set("Warning Locations", "MouseHover", false);
            Engine.Frame();
            Assert.Equal("Farm", TooltipText);
            Set("Warning Locations", "MouseHover", true);
            Engine.Frame();
            Assert.Equal(warning, TooltipText);

            // Text the game displays itself is left in place after 0.25 s instead of being
            // replaced by the warning.
            Tip.Display("Rain is coming", Vector3.zero, false);
            Wait(0.25f);
            Assert.Equal("Rain is coming", TooltipText);

            Leave(farm);
            Hover(farm);
            // A tooltip hidden during the hover stays hidden through 0.5 s, so the warning is not
            // shown again.
            Tip.Hide();
            Wait(0.5f);
            Assert.Null(TooltipText);

            Leave(farm);
            Hover(farm);
            // A reason that clears during the hover brings back the plain title.
            farm.possibleWorkers = 1;
            Wait(0.25f);
            Assert.Equal("Farm", TooltipText);
        }

        [Fact]
        public void RowsComeAndGoAndASelectionOnARowThatWentMovesToItsNearestNeighbour()
        {
            BuildingCity[] buildings = SmallCity();
            Load();
            List list = OpenList(buildings[0]);
            EventSystem.current.SetSelectedGameObject(list.Row(2).gameObject);

            // Emptying the woodcutter's wood and staffing the farm removes rows 1 and 2, and the
            // new mill adds a row.
            buildings[1].storage.quantities[(int)SuperFantasyKingdom.ResourceType.Wood] = 0;
            buildings[2].possibleWorkers = 1;
            Unstaffed("Mill", 8f, 2f);
            Wait(0.25f);

            Assert.Equal(new[] { "Sawmill", "Quarry", "Bakery", "Mill", "Outpost" },
                System.Array.ConvertAll(list.Rows, row => row.Split('|')[0]));
            // The selected farm row is gone, so selection moves to the quarry, its next neighbour,
            // which is now at index 1.
            Assert.Same(list.Row(1).gameObject, EventSystem.current.currentSelectedGameObject);
        }

        [Fact]
        public void TheListScrollsToTheSelectedRowAndItsFrameStaysInsideTheSafeAreaAndBelowTheResourceBar()
        {
            for (int i = 0; i < 12; i++) Unstaffed("Farm " + i, i);
            Screen.safeArea = new Rect(0f, 200f, 1920f, 880f);
            Load();
            List list = OpenList(City.GetBuildings()[0]);
            Engine.Frame();

            var content = (RectTransform)list.Row(0).transform.parent;
            EventSystem.current.SetSelectedGameObject(list.Row(11).gameObject);
            Engine.Frame();
            var viewport = (RectTransform)content.parent;
            Vector3[] corners = new Vector3[4];
            // Rows sit 80 apart and are 74 high, so selecting row 11 scrolls the last row's bottom
            // to the viewport's bottom. For example, a 400-high viewport gives 11 × 80 + 74 − 400
            // = 554.
            Assert.Equal(11 * 80f + 74f - viewport.rect.height, content.anchoredPosition.y, 2);

            var frame = (RectTransform)OverlayManager.Instance.transform.Find("Frame");
            ((RectTransform)frame.Find("Panel")).GetWorldCorners(corners);
            // The panel's bottom is 14 units above the safe area's bottom at 200.
            Assert.Equal(214f, corners[0].y, 2);
            // The rows' window spans 14 units inside the safe area's bottom and the resource bar's
            // bottom (1000), less the frame's fixed 134.
            Assert.Equal(1000f - 14f - 214f - 134f, ((RectTransform)list.Root.Find("Building rows")).rect.height, 2);
        }

        [Fact]
        public void TheFiltersOfTheSettingsFileLeaveKindsOutAndChangeTheNotice()
        {
            BuildingCity[] buildings = SmallCity();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // The settings file is written before Load, so the filters and the inspect hint take
            // effect on the first load.
            File.WriteAllText(ConfigFile, "[Blocked Buildings]\nRowAction = OpenInspection\n[Blocker Filters]\nNoWorker = false\n");
            Load();

            List list = OpenList(buildings[0]);
            Assert.DoesNotContain(list.Rows, row => row.StartsWith("Farm"));
            Assert.Equal("Select a building to inspect.", list.Hint.text);

            foreach (BuildingCity building in buildings)
                if (building != buildings[2]) City.GetBuildings().Remove(building);
            City.GetOutposts().Clear();
            Wait(0.25f);
            // Only the farm remains, and it is filtered out, so the list is empty and the notice
            // blames the filters. Once the farm is staffed, nothing is blocked, and the notice
            // says so plainly.
            Assert.Empty(list.Rows);
            Assert.True(list.Notice.gameObject.activeInHierarchy);
            Assert.Equal("No blocked buildings match your filters.", list.Notice.text);

            buildings[2].possibleWorkers = 1;
            Wait(0.25f);
            Assert.Equal("No blocked buildings.", list.Notice.text);
        }
    }
}
