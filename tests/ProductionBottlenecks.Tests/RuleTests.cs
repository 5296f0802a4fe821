/*
 * One test a rule the jobs rest on: the diagnosis of a building, the tooltip's placement, text and
 * dismissal, the camera's visit point and the icon tags. Each case sets up a state that reaches the
 * rule's branch and asserts a result that the branch alone decides.
 */
using System.Collections.Generic;
using System.Linq;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Weather;
using TMPro;
using UnityEngine;
using Xunit;

namespace ProductionBottlenecks.Tests
{
    public sealed class RuleTests : Host
    {
        private static readonly (BlockerKind, string) Fine = (BlockerKind.None, null);

        [Fact]
        public void DiagnoseLetsTheFirstMatchingCheckDecide()
        {
            // Nobody can staff the farm, but bad weather is checked first.
            BuildingCity farm = Unstaffed("Farm", 0f);
            farm.weatherRestriction = WeatherTypes.Rain;
            Assert.Equal((BlockerKind.Weather, "Waiting for better weather"), ProductionStatus.Diagnose(farm));

            // A mill at work is fine despite a reported shortage, until the game's stall marker shows.
            BuildingCity mill = Unstaffed("Mill", 2f);
            mill.possibleWorkers = mill.currentlyWorking = 1;
            mill.missingResource = ResourceType.Wood;
            Assert.Equal(Fine, ProductionStatus.Diagnose(mill));
            mill.GetOutOfWorkRenderer().enabled = true;
            Assert.Equal((BlockerKind.MissingResource, "Needs Wood"), ProductionStatus.Diagnose(mill));
            // With the marker and nothing else wrong, the reason depends on whether it is at work.
            mill.missingResource = ResourceType.none;
            Assert.Equal((BlockerKind.Other, "Work blocked"), ProductionStatus.Diagnose(mill));
            mill.currentlyWorking = 0;
            Assert.Equal((BlockerKind.Other, "Idle"), ProductionStatus.Diagnose(mill));

            // An idle demand building with an empty queue asks for a task before its missing staff,
            // and only when the marker shows; once started, the queue no longer decides.
            BuildingDemand bakery = City.Place<BuildingDemand>("Bakery", new Vector2(4f, 0f));
            bakery.processor = true;
            bakery.maxWorkers = 1;
            Assert.Equal(Fine, ProductionStatus.Diagnose(bakery));
            bakery.GetOutOfWorkRenderer().enabled = true;
            Assert.Equal((BlockerKind.EmptyQueue, "Queue a task"), ProductionStatus.Diagnose(bakery));
            bakery.started = true;
            Assert.Equal(BlockerKind.NoWorker, ProductionStatus.Diagnose(bakery).kind);
        }

        [Fact]
        public void DiagnoseReportsMissingStaffAndFullOutputOnlyWhereTheyApply()
        {
            // Worker slots nobody can fill lack staff; one possible job is enough to not.
            BuildingCity farm = Unstaffed("Farm", 0f);
            Assert.Equal((BlockerKind.NoWorker, "No worker assigned"), ProductionStatus.Diagnose(farm));
            farm.possibleJobs = 1;
            Assert.Equal(Fine, ProductionStatus.Diagnose(farm));

            // Buildings outside and generating ones never lack staff.
            BuildingCity camp = Unstaffed("Camp", 2f);
            camp.outside = true;
            Assert.Equal(Fine, ProductionStatus.Diagnose(camp));
            BuildingGeneratingg well = City.Place<BuildingGeneratingg>("Well", new Vector2(4f, 0f));
            well.producer = true;
            well.maxWorkers = 2;
            Assert.Equal(Fine, ProductionStatus.Diagnose(well));

            // A sizeless building is judged by its upgrade alone, whatever its slots say; a sized one by its slots.
            BuildingCity tower = Unstaffed("Tower", 6f);
            tower.upgradeCanBeActivated = true;
            tower.possibleJobs = 1;
            Assert.Equal(Fine, ProductionStatus.Diagnose(tower));
            tower.size = BuildingSize.None;
            Assert.Equal(BlockerKind.NoWorker, ProductionStatus.Diagnose(tower).kind);
            tower.upgradeActive = true;
            tower.possibleJobs = 0;
            Assert.Equal(Fine, ProductionStatus.Diagnose(tower));

            // Output is full only in a slot that has room for some.
            BuildingCity mine = Unstaffed("Mine", 8f);
            mine.possibleWorkers = 1;
            mine.storage.quantities[(int)ResourceType.Grain] = 10;
            Assert.Equal((BlockerKind.OutputFull, "Output storage full"), ProductionStatus.Diagnose(mine));
            mine.storage.spaces[(int)ResourceType.Grain] = 0;
            Assert.Equal(Fine, ProductionStatus.Diagnose(mine));
        }

        [Fact]
        public void DiagnoseWordsAShortageByTheRecipeAndTheStock()
        {
            BuildingCrafting sawmill = City.Place<BuildingCrafting>("Sawmill", new Vector2(0f, 0f));
            sawmill.maxWorkers = sawmill.possibleWorkers = 1;
            sawmill.storage.spaces[(int)ResourceType.Planks] = 10;
            sawmill.storage.quantities[(int)ResourceType.Wood] = 2;
            sawmill.missingResource = ResourceType.Wood;

            Assert.Equal("Needs 3 Wood", Shortage(sawmill, (ResourceType.Wood, 5)));
            Assert.Equal("Reported shortage of Wood", Shortage(sawmill, (ResourceType.Stone, 1)));
            Assert.Equal("Needs Wood", Shortage(sawmill, (ResourceType.Wood, 2), (ResourceType.Wood, 3)));
            Assert.Equal("Needs Wood", Shortage(sawmill, (ResourceType.Wood, 0)));
            sawmill.storage.quantities[(int)ResourceType.Wood] = 5;
            Assert.Equal("Reported shortage of Wood", Shortage(sawmill, (ResourceType.Wood, 5)));
            // A resource the race has neither data nor an icon for.
            sawmill.missingResource = (ResourceType)99;
            Assert.Equal("Missing resource", Shortage(sawmill, (ResourceType.Wood, 5)));
        }

        [Fact]
        public void FitBelowFocusKeepsTheTooltipInsideTheArea()
        {
            (float, float, float, float) area = (20f, 40f, 1900f, 1060f);
            Assert.Equal((170f, 500f), HoverTooltip.FitBelowFocus((100f, 500f), (300f, 50f), area, 524f));
            Assert.Equal((1750f, 500f), HoverTooltip.FitBelowFocus((1850f, 500f), (300f, 50f), area, 524f));
            // Below the bottom, it hangs as far above the focus as it would have below it.
            Assert.Equal((960f, 158f), HoverTooltip.FitBelowFocus((960f, 60f), (300f, 50f), area, 84f));
        }

        [Fact]
        public void NextTextReplacesOnlyTextItMayReplace()
        {
            Assert.Null(HoverTooltip.NextText("Farm", "Idle", "Workers 0/2", "Farm\nIdle"));
            // Without a reason the title comes back over the plug-in's text or an empty-output warning only.
            Assert.Equal("Farm", HoverTooltip.NextText("Farm", null, "Farm\nIdle", "Farm\nIdle"));
            Assert.Null(HoverTooltip.NextText("Farm", null, "Farm", null));
            Assert.Equal("Farm", HoverTooltip.NextText("Farm", null, "Storage full", null, "Storage full", true));
            Assert.Null(HoverTooltip.NextText("Farm", null, "Storage full", null, "Storage full", false));
            // With a reason, the title and the reason, unless they are shown already.
            Assert.Equal("Farm\nIdle", HoverTooltip.NextText("Farm", "Idle", "Farm", null));
            Assert.Null(HoverTooltip.NextText("Farm", "Idle", "Farm\nIdle", "Farm\nIdle"));
        }

        [Fact]
        public void ObserveCountsOnlyTheSameReasonClosingAsDismissed()
        {
            HoverVisibility visibility = default;
            Assert.False(visibility.Observe("Idle", false));
            Assert.False(visibility.Observe("Idle", false));
            Assert.False(visibility.Observe("Idle", true));
            Assert.True(visibility.Observe("Idle", false));
            Assert.True(visibility.Observe("Idle", true));
            Assert.False(visibility.Observe("Work blocked", false));
            visibility.Observe("Work blocked", true);
            Assert.True(visibility.Observe("Work blocked", false));
            Assert.False(visibility.Observe(null, true));
            Assert.False(visibility.Observe(null, false));
        }

        [Fact]
        public void ChooseTriesTheCentreThePivotThenTheRings()
        {
            (float, float) centre = (0f, 0f), pivot = (0f, -1f);
            List<(float, float)> tried = new List<(float, float)>();
            Assert.Equal(pivot, VisitPoint.Choose(centre, pivot, 2f, 4f, false, (x, y) => { tried.Add((x, y)); return true; }));
            Assert.Equal(new[] { pivot }, tried);

            tried.Clear();
            Assert.Null(VisitPoint.Choose(centre, pivot, 2f, 4f, true, (x, y) => { tried.Add((x, y)); return false; }));
            Assert.Equal(new[] { centre, pivot,
                (-1f, -2f), (0f, -2f), (1f, -2f), (-1f, 0f), (1f, 0f), (-1f, 2f), (0f, 2f), (1f, 2f),
                (-1.7f, -3.4f), (0f, -3.4f), (1.7f, -3.4f), (-1.7f, 0f), (1.7f, 0f), (-1.7f, 3.4f), (0f, 3.4f), (1.7f, 3.4f) }, tried);

            Assert.Equal(pivot, VisitPoint.Choose(centre, pivot, 2f, 4f, true, (x, y) => (x, y) == pivot));
            Assert.Equal((1.7f, 0f), VisitPoint.Choose(centre, pivot, 2f, 4f, true, (x, y) => (x, y) == (1.7f, 0f)));
        }

        [Fact]
        public void ResourceIconTagsTheAtlasGlyphOnlyForTheAtlasSprite()
        {
            TextMeshProUGUI label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            Sprite wood = RaceManager.Instance.GetResourceIcon(ResourceType.Wood);
            Assert.Equal("<sprite name=\"Wood\">", ResourceIcon.Tag(label, wood));
            Assert.Equal("<sprite name=\"Wood\">", ResourceIcon.Glyph(label, "Wood"));
            Assert.Null(ResourceIcon.Glyph(label, "Coal"));

            // Another sprite under the glyph's name gets an asset of its own, registered and cached.
            Sprite impostor = Icon("Wood");
            string key = "ProductionBottlenecks_" + impostor.GetInstanceID();
            Assert.Equal("<sprite=\"" + key + "\" index=0>", ResourceIcon.Tag(label, impostor));
            Assert.True(MaterialReferenceManager.TryGetSpriteAsset(TMP_TextUtilities.GetSimpleHashCode(key), out TMP_SpriteAsset asset));
            Assert.Same(impostor, asset.spriteCharacterTable[0].glyph.sprite);
            Assert.Equal("<sprite=\"" + key + "\" index=0>", ResourceIcon.Tag(label, impostor));

            Sprite packed = Icon("Packed");
            packed.packed = true;
            packed.packingMode = SpritePackingMode.Tight;
            Assert.Null(ResourceIcon.Tag(label, packed));
            label.richText = false;
            Assert.Null(ResourceIcon.Tag(label, wood));
        }

        /// <summary>Gives the building one recipe with these needs and returns its shortage message.</summary>
        private static string Shortage(BuildingCity building, params (ResourceType type, int amount)[] needs)
        {
            building.recipes = new List<CraftingRecipe> { new CraftingRecipe { product = ResourceType.Planks,
                ingredients = needs.Select(n => new ResourceAmount { type = n.type, amount = n.amount }).ToArray() } };
            (BlockerKind kind, string message) = ProductionStatus.Diagnose(building);
            Assert.Equal(BlockerKind.MissingResource, kind);
            return message;
        }

        private static Sprite Icon(string name)
        {
            Sprite sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f));
            sprite.name = name;
            return sprite;
        }
    }
}
