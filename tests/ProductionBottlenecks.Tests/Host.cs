/*
 * Starts each test the way the program starts: the engine reset, the game booted, the settings
 * file in a folder of its own, the console captured for the log. The plug-in is loaded by the
 * BepInEx Chainloader; Dispose destroys everything (the plug-in's OnDestroy removes its patches)
 * whatever the test did.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProductionBottlenecks.Tests
{
    public abstract class Host : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly string ConfigFile;
        protected Plugin Plugin;

        protected Host()
        {
            Engine.Reset();
            Paths.ConfigPath = Directory.CreateTempSubdirectory("bottlenecks").FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, "sfk.productionbottlenecks.cfg");
            Console.SetOut(Log);
            GameManager.Boot();
        }

        public void Dispose()
        {
            try { Engine.Reset(); }
            finally
            {
                Console.SetOut(console);
                Directory.Delete(Paths.ConfigPath, true);
            }
        }

        protected static CityManager City { get { return CityManager.Instance; } }
        protected static GamepadManager Input { get { return GamepadManager.Instance; } }
        protected static TooltipManager Tip { get { return TooltipManager.Instance; } }

        /// <summary>Loads the plug-in as BepInEx does, then runs a frame.</summary>
        protected void Load()
        {
            Chainloader.Start(typeof(Plugin).Assembly);
            Plugin = Chainloader.ManagerObject.GetComponent<Plugin>();
            Engine.Frame();
        }

        /// <summary>Changes a setting the way the player's edited .cfg file would.</summary>
        protected void Set<T>(string section, string key, T value)
        {
            Plugin.Config.Bind(section, key, value, "").Value = value;
        }

        /// <summary>A producer with two worker slots and nobody to fill them.</summary>
        protected static BuildingCity Unstaffed(string title, float x, float y = 0f)
        {
            var building = City.Place<BuildingCity>(title, new Vector2(x, y));
            building.producer = true;
            building.resource = ResourceType.Grain;
            building.storage.spaces[(int)ResourceType.Grain] = 10;
            building.maxWorkers = 2;
            return building;
        }

        protected static Vector2 ScreenPoint(Building building)
        {
            return GameCamera.Instance.GetCamera().WorldToScreenPoint(building.transform.position);
        }

        /// <summary>The pointer (or the virtual cursor) enters the building, then a frame runs.</summary>
        protected static void Hover(Building building)
        {
            Vector2 point = ScreenPoint(building);
            if (Input.gamepadInUse) Input.virtualCursor = point; else Input.pointer = point;
            building.GetComponent<UIBuildingOverlay>().OnPointerEnter(new PointerEventData(EventSystem.current) { position = point });
            Engine.Frame();
        }

        protected static void Leave(Building building)
        {
            building.GetComponent<UIBuildingOverlay>().OnPointerExit(new PointerEventData(EventSystem.current));
            Engine.Frame();
        }

        /// <summary>The tooltip's text, or null while it is closed.</summary>
        protected static string TooltipText
        {
            get { return Tip.IsOpen() ? Tip.GetComponentInChildren<TextMeshProUGUI>(true).text : null; }
        }

        /// <summary>Runs frames for the given seconds, so the 0.2 s refreshes happen.</summary>
        protected static void Wait(float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.05f) Engine.Frame();
        }
    
        /// <summary>The example's city: a sawmill short of wood, a woodcutter with a full store, a
        /// farm with nobody to work it, a quarry waiting for the weather, a bakery with no task, a
        /// working farm, a house and a stalled outpost.</summary>
        protected static BuildingCity[] SmallCity()
        {
            var sawmill = City.Place<BuildingCrafting>("Sawmill", new Vector2(-4f, 2f));
            sawmill.recipes = new List<CraftingRecipe> { new CraftingRecipe { product = ResourceType.Planks,
                ingredients = new[] { new ResourceAmount { type = ResourceType.Wood, amount = 2 } } } };
            sawmill.missingResource = ResourceType.Wood;
            sawmill.storage.quantities[(int)ResourceType.Wood] = 1;
            sawmill.storage.spaces[(int)ResourceType.Planks] = 10;
            sawmill.maxWorkers = sawmill.possibleWorkers = 2;
            var woodcutter = City.Place<BuildingCity>("Woodcutter", new Vector2(-2f, 2f));
            woodcutter.producer = true;
            woodcutter.resource = ResourceType.Wood;
            woodcutter.storage.spaces[(int)ResourceType.Wood] = woodcutter.storage.quantities[(int)ResourceType.Wood] = 10;
            BuildingCity farm = Unstaffed("Farm", 0f, 2f);
            var quarry = City.Place<BuildingCity>("Quarry", new Vector2(2f, 2f));
            quarry.producer = true;
            quarry.resource = ResourceType.Stone;
            quarry.weatherRestriction = SuperFantasyKingdom.Weather.WeatherTypes.Rain;
            var bakery = City.Place<BuildingDemand>("Bakery", new Vector2(4f, 2f));
            bakery.processor = true;
            bakery.GetOutOfWorkRenderer().enabled = true;
            BuildingCity working = Unstaffed("Farm", 0f, -2f);
            working.possibleWorkers = working.currentlyWorking = 1;
            City.Place<BuildingCity>("House", new Vector2(2f, -2f));
            var outpost = City.Place<BuildingCity>("Outpost", new Vector2(6f, 2f), true);
            outpost.GetOutOfWorkRenderer().enabled = true;
            return new BuildingCity[] { sawmill, woodcutter, farm, quarry, bakery, working, outpost };
        }

        /// <summary>Opens the building's panel, clicks its Blocked Buildings button and runs a frame.</summary>
        protected static List OpenList(Building from)
        {
            from.GetComponent<UIBuildingOverlay>().Open(false, "");
            Engine.Frame();
            OverlayManager.Instance.GetOverlaySelection().Find("Blocked Buildings").GetComponent<Button>().onClick.Invoke();
            Engine.Frame();
            return new List(OverlayManager.Instance.GetOverlaySelection().Find("Blocked buildings list"));
        }

        /// <summary>What the player reads off the open list.</summary>
        protected sealed class List
        {
            internal readonly Transform Root;
            internal List(Transform root) { Root = root; }

            private Transform Content { get { return Root.Find("Building rows/Viewport/Content"); } }
            internal Button Row(int index) { return Content.GetChild(index).GetComponent<Button>(); }
            internal TextMeshProUGUI Notice { get { return Root.GetChild(1).GetComponentInChildren<TextMeshProUGUI>(true); } }
            internal TextMeshProUGUI Hint { get { return Root.Find("Footer/Visit hint").GetComponent<TextMeshProUGUI>(); } }

            /// <summary>Each row as title|status icon|reason, in order.</summary>
            internal string[] Rows
            {
                get
                {
                    var rows = new System.Collections.Generic.List<string>();
                    for (int i = 0; i < Content.childCount; i++)
                    {
                        Transform row = Content.GetChild(i);
                        rows.Add(Text(row, "Text") + "|" + Text(row, "Status icon") + "|" + Text(row, "Reason"));
                    }
                    return rows.ToArray();
                }
            }

            private static string Text(Transform row, string name) { return row.Find(name).GetComponent<TextMeshProUGUI>().text; }
        }
    }
}
