/*
 * Starts each test the way the program starts: the engine reset, the game booted, the settings
 * file in a folder of its own, the console captured for the log. The plug-in is loaded by the
 * BepInEx Chainloader; Dispose destroys everything (the plug-in's OnDestroy removes its patches)
 * whatever the test did.
 */
using System;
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
    }
}
