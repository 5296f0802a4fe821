/*
 * Plays the host's part: the game boots and loads a small city, BepInEx loads the plug-in, and a
 * player tours it with the mouse, the inspection panel, the Blocked Buildings list and a
 * controller. Prints what the player would see.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using SuperFantasyKingdom.Weather;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

GameManager.Boot();
CityManager city = CityManager.Instance;

// Place builds each building with its overlay, trigger collider, renderer and a hidden OutOfWork
// marker, and adds every BuildingCity to the city's buildings list, since no outpost flag is
// passed.
var sawmill = city.Place<BuildingCrafting>("Sawmill", new Vector2(-4f, 2f));
sawmill.recipes = new List<CraftingRecipe> { new CraftingRecipe { product = ResourceType.Planks,
    ingredients = new[] { new ResourceAmount { type = ResourceType.Wood, amount = 2 } } } };
sawmill.missingResource = ResourceType.Wood;
// One Wood in stock against the recipe's two, so the Sawmill cannot start a batch of Planks.
sawmill.storage.quantities[(int)ResourceType.Wood] = 1;
// Ten free Planks slots, so output room is not what holds the Sawmill back.
sawmill.storage.spaces[(int)ResourceType.Planks] = 10;
sawmill.maxWorkers = sawmill.possibleWorkers = 2;

// Its Wood space and stock are both 10, so SpaceForResource gives 10 - 10 = 0 and the game's
// warning reports full storage.
var woodcutter = city.Place<BuildingCity>("Woodcutter", new Vector2(-2f, 2f));
woodcutter.producer = true; woodcutter.resource = ResourceType.Wood;
woodcutter.storage.spaces[(int)ResourceType.Wood] = woodcutter.storage.quantities[(int)ResourceType.Wood] = 10;
woodcutter.maxWorkers = woodcutter.possibleWorkers = 1;

// Grain space 10 and stock 0 leave room, and possibleWorkers stays 0 against maxWorkers 2.
var farm = city.Place<BuildingCity>("Farm", new Vector2(0f, 2f));
farm.producer = true; farm.resource = ResourceType.Grain;
farm.storage.spaces[(int)ResourceType.Grain] = 10;
farm.maxWorkers = 2;

var quarry = city.Place<BuildingCity>("Quarry", new Vector2(2f, 2f));
// No missing resource is set, so the weather restriction is the warning the game picks for the
// Quarry.
quarry.producer = true; quarry.resource = ResourceType.Stone; quarry.weatherRestriction = WeatherTypes.Rain;

var bakery = city.Place<BuildingDemand>("Bakery", new Vector2(4f, 2f));
bakery.processor = true; bakery.maxWorkers = bakery.possibleWorkers = 1;
// The OutOfWork marker is created disabled by Place; enabling it shows the Bakery's stall marker.
bakery.GetOutOfWorkRenderer().enabled = true;

// Has the same title as the first Farm but works 1 of 1 with room for Grain, so the two differ
// only in position and state.
var secondFarm = city.Place<BuildingCity>("Farm", new Vector2(0f, -2f));
secondFarm.producer = true; secondFarm.resource = ResourceType.Grain;
secondFarm.storage.spaces[(int)ResourceType.Grain] = 10;
secondFarm.maxWorkers = secondFarm.possibleWorkers = secondFarm.currentlyWorking = 1;

var house = city.Place<BuildingCity>("House", new Vector2(2f, -2f));

Chainloader.Start(typeof(ProductionBottlenecks.Plugin).Assembly);
Engine.Frame();

TooltipManager tip = TooltipManager.Instance;
GamepadManager input = GamepadManager.Instance;
Camera camera = GameCamera.Instance.GetCamera();
// Reads the tooltip label, inactive ones included, and turns line breaks into " / " so each
// tooltip prints on one line; a hidden frame prints "(closed)".
string Tooltip() => tip.IsOpen() ? tip.GetComponentInChildren<TextMeshProUGUI>(true).text.Replace("\n", " / ") : "(closed)";

Console.WriteLine("== Hovering with the mouse");
foreach (BuildingCity building in new[] { sawmill, woodcutter, farm, quarry, bakery, secondFarm, house })
{
    // With no controller in use, GetCursorPosition returns this pointer, so the tooltip and the
    // game's warning are placed at the building's screen point.
    input.pointer = camera.WorldToScreenPoint(building.transform.position);
    var pointer = new PointerEventData(EventSystem.current) { position = input.pointer };
    // Enter shows the title, then the game's warning replaces that text when one applies; a
    // building with no warning keeps its title.
    building.GetComponent<UIBuildingOverlay>().OnPointerEnter(pointer);
    Engine.Frame();
    Console.WriteLine(building.GetTitle().PadRight(12) + Tooltip());
    // Exit hides the tooltip and clears the highlight, so each building starts from a closed
    // tooltip.
    building.GetComponent<UIBuildingOverlay>().OnPointerExit(pointer);
    Engine.Frame();
}

Console.WriteLine("== Inspecting the Farm");
// Not opened from a controller and with no tab; the Farm's panel holds a "Workers 0/2" line from
// currentlyWorking 0 and maxWorkers 2.
farm.GetComponent<UIBuildingOverlay>().Open(false, "");
Engine.Frame();
Transform panel = OverlayManager.Instance.GetOverlaySelection();
// Only active labels are listed, and any label inside a Button is skipped so button captions are
// not printed as panel lines.
foreach (TextMeshProUGUI line in panel.GetComponentsInChildren<TextMeshProUGUI>(false))
    if (line.GetComponentInParent<Button>() == null) Console.WriteLine("panel line: " + line.text);
// Find looks only at direct children of the panel; the tour below needs this button, and Invoke on
// a missing one throws NullReferenceException.
Transform launcher = panel.Find("Blocked Buildings");
Console.WriteLine("Blocked Buildings button: " + (launcher != null ? "there" : "missing"));

Console.WriteLine("== Blocked Buildings");
launcher.GetComponent<Button>().onClick.Invoke();
Engine.Frame();
Transform list = OverlayManager.Instance.GetOverlaySelection().Find("Blocked buildings list");
Transform rows = list.Find("Building rows/Viewport/Content");
for (int i = 0; i < rows.childCount; i++)
{
    Transform row = rows.GetChild(i);
    Console.WriteLine(row.Find("Text").GetComponent<TextMeshProUGUI>().text + " | " +
        row.Find("Status icon").GetComponent<TextMeshProUGUI>().text + " | " +
        row.Find("Reason").GetComponent<TextMeshProUGUI>().text);
}
// The list's second child; inactive labels are searched too, so a hidden notice still prints and
// is marked hidden.
TextMeshProUGUI notice = list.GetChild(1).GetComponentInChildren<TextMeshProUGUI>(true);
Console.WriteLine("notice: " + notice.text + (notice.gameObject.activeInHierarchy ? "" : " (hidden)"));
Console.WriteLine("hint: " + list.Find("Footer/Visit hint").GetComponent<TextMeshProUGUI>().text);

Console.WriteLine("== Choosing the Quarry's row");
// Invokes the fourth row's button, index 3; Boot left the camera at (0, 0, -10), so the printed
// position shows any move.
rows.GetChild(3).GetComponent<Button>().onClick.Invoke();
Engine.Frame();
Console.WriteLine("camera at " + GameCamera.Instance.transform.position + ", panel " +
    (OverlayManager.Instance.IsOpen() ? "open" : "closed"));

Console.WriteLine("== With a controller on the Woodcutter");
// From here GetCursorPosition returns the virtual cursor instead of the mouse pointer.
input.gamepadInUse = true;
input.virtualCursor = camera.WorldToScreenPoint(woodcutter.transform.position);
woodcutter.GetComponent<UIBuildingOverlay>().OnPointerEnter(new PointerEventData(EventSystem.current) { position = input.virtualCursor });
Engine.Frame();
// Pointer enter turned following on and no exit followed, so the tooltip's position can be
// compared with the virtual cursor.
Console.WriteLine("tooltip: " + Tooltip() + " at " + (Vector2)tip.transform.position + " (cursor " + input.virtualCursor + ")");
// Shows "Workers 0/1" for the Woodcutter; while following, Display leaves the position to the
// tooltip's Update instead of the given cursor point.
GameInputManager.Instance.DisplayWorkerAmount(woodcutter);
Engine.Frame();
Console.WriteLine("worker count: " + Tooltip() + " at " + (Vector2)tip.transform.position);

// Unity destroys a component at the end of the frame rather than at once, so a frame runs before
// the tour reports it gone.
UnityEngine.Object.Destroy(Chainloader.ManagerObject.GetComponent<ProductionBottlenecks.Plugin>());
Engine.Frame();
Console.WriteLine("== Plug-in destroyed");
