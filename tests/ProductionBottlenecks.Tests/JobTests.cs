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

            string[] log = Log.ToString().Split('\n');
            Assert.Contains("untested", log[0]);
            Assert.Contains("Production Bottlenecks ready.", log[1]);
            string settings = File.ReadAllText(ConfigFile);
            foreach (string key in new[] { "[Warning Locations]", "MouseHover = true", "ControllerWorldFocus = true",
                "BuildingPanel = true", "BlockedBuildingsLauncher = true", "[Blocked Buildings]", "RowAction = FocusMap",
                "[Blocker Filters]", "MissingResources = true", "NoWorker = true", "FullOutput = true",
                "EmptyTaskQueue = true", "Weather = true", "GenericWarnings = true" })
                Assert.Contains(key, settings);
            Assert.Equal(4, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Id)));
            var farm = Unstaffed("Farm", 0f);
            farm.GetComponent<UIBuildingOverlay>().Open(false, "");
            Engine.Frame();
            Assert.Equal(3, OverlayManager.Instance.GetOverlaySelection().childCount);

            Object.Destroy(Plugin);
            Engine.Frame();
            Assert.False(Harmony.HasAnyPatches(Id));
            Assert.Equal(1, OverlayManager.Instance.GetOverlaySelection().childCount);
        }
    }
}
