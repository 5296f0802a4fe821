/*
 * Stands in for the game: its managers, each a MonoBehaviour with a static
 * Instance. Stand-in only: GameManager.Boot builds what the game holds when a save is loaded (the
 * screen-space Canvas, the managers, the UI, the EventSystem, the prefabs in Resources, the
 * resource atlas and the game's version), and CityManager.Place places a building. The cursor and
 * the input mode are GamepadManager's plain state, set by the host.
 */
using System;
using System.Collections.Generic;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SuperFantasyKingdom
{
    public static class ShaderParameters
    {
        public static readonly int LayerMaskUI = 1 << 5;
    }

    public sealed class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; private set; }
        public bool loaded = true, unloading;

        private void Awake() { Instance = this; }

        public bool IsGameLoaded() { return loaded; }
        public bool IsUnloading() { return unloading; }

        /// <summary>Stand-in only: builds the loaded game.</summary>
        public static void Boot()
        {
            Application.version = "0.8.071";
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var canvasRect = (RectTransform)canvas.transform;
            canvasRect.sizeDelta = new Vector2(Screen.width, Screen.height);
            canvasRect.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
            new GameObject("EventSystem", typeof(EventSystem));
            new GameObject("Game", typeof(GameManager), typeof(CityManager), typeof(RaceManager),
                typeof(PauseMenuManger), typeof(SettingsManager), typeof(GamepadManager), typeof(GameInputManager));
            var camera = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
            camera.transform.position = new Vector3(0f, 0f, -10f);
            Art.LoadResources();
            UIManager.Build(canvas.transform);
        }
    }

    public sealed class CityManager : MonoBehaviour
    {
        public static CityManager Instance { get; private set; }
        private readonly List<BuildingCity> buildings = new List<BuildingCity>();
        private readonly List<BuildingCity> outposts = new List<BuildingCity>();
        internal Building highlighted;

        private void Awake() { Instance = this; }

        public List<BuildingCity> GetBuildings() { return buildings; }
        public List<BuildingCity> GetOutposts() { return outposts; }
        public Building GetHighlightedBuilding() { return highlighted; }

        /// <summary>Stand-in only: a building at a world position with its overlay, its collider on
        /// the UI layer, its renderer and its stall marker; city buildings join the buildings or
        /// the outposts.</summary>
        public T Place<T>(string title, Vector2 position, bool outpost = false) where T : Building
        {
            var gameObject = new GameObject(title, typeof(T), typeof(UIBuildingOverlay), typeof(BoxCollider2D), typeof(SpriteRenderer)) { layer = 5 };
            gameObject.transform.position = position;
            gameObject.GetComponent<BoxCollider2D>().isTrigger = true;
            gameObject.GetComponent<SpriteRenderer>().sprite = Art.Placeholder(title);
            var marker = new GameObject("OutOfWork", typeof(SpriteRenderer));
            marker.transform.SetParent(gameObject.transform, false);
            marker.GetComponent<SpriteRenderer>().enabled = false;
            var building = gameObject.GetComponent<T>();
            building.title = title;
            if (building is BuildingCity city) (outpost ? outposts : buildings).Add(city);
            return building;
        }
    }

    public sealed class PauseMenuManger : MonoBehaviour
    {
        public static PauseMenuManger Instance { get; private set; }
        private void Awake() { Instance = this; }
    }

    public sealed class SettingsManager : MonoBehaviour
    {
        public static SettingsManager Instance { get; private set; }
        public float uiScaling = 1f;
        private void Awake() { Instance = this; }
        public float GetUIScaling() { return uiScaling; }
    }

    public sealed class GamepadManager : MonoBehaviour
    {
        public static GamepadManager Instance { get; private set; }
        public bool gamepadInUse;
        /// <summary>The mouse pointer and the controller's virtual cursor, in screen pixels.</summary>
        public Vector2 pointer, virtualCursor;

        private void Awake() { Instance = this; }

        public bool IsGamepadInUse() { return gamepadInUse; }
        public Vector2 GetCursorPosition() { return gamepadInUse ? virtualCursor : pointer; }

        public void SetGameObjectToSelect(GameObject target, bool scroll)
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(target);
        }
    }

    public sealed class GameCamera : MonoBehaviour
    {
        public static GameCamera Instance { get; private set; }
        public Vector3 target;
        public float targetSpeed;
        public Vector2 navigationVelocity;

        private void Awake() { Instance = this; }

        public Camera GetCamera() { return GetComponent<Camera>(); }

        /// <summary>Moves the camera over a point, keeping its depth.</summary>
        public void SetPosition(Vector3 position)
        {
            transform.position = new Vector3(position.x, position.y, transform.position.z);
        }

        public void SetTarget(Vector3 position, float speed) { target = position; targetSpeed = speed; }
        public void SetCurrentNavigationVelocity(Vector2 velocity) { navigationVelocity = velocity; }
    }

    public sealed class GameInputManager : MonoBehaviour
    {
        public static GameInputManager Instance { get; private set; }
        private void Awake() { Instance = this; }

        /// <summary>Shows the building's worker count in the tooltip, at the cursor.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisplayWorkerAmount(BuildingCity building)
        {
            TooltipManager.Instance.Display("Workers " + building.GetCurrentlyWorking() + "/" + building.GetMaxWorkers(),
                GamepadManager.Instance.GetCursorPosition(), true);
        }
    }

    /// <summary>Stand-in only: blank placeholder art, the prefabs in Resources and the resource atlas.</summary>
    internal static class Art
    {
        internal static Sprite Placeholder(string name, float pixelsPerUnit = 100f)
        {
            var texture = new Texture2D(32, 32) { name = name };
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), pixelsPerUnit, 0,
                SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f));
            sprite.name = name;
            return sprite;
        }

        internal static TextMeshProUGUI Label(Transform parent, string text, float size)
        {
            var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.transform.SetParent(parent, false);
            label.fontSize = size;
            label.text = text;
            return label;
        }

        /// <summary>The three UI prefabs, the resource icons and their atlas.</summary>
        internal static void LoadResources()
        {
            var text = new GameObject("OverlayElementText", typeof(RectTransform), typeof(LayoutElement));
            Label(text.transform, "", 26f);
            Resources.Register("UI/OverlayElementText", text);

            var button = new GameObject("OverlayElementButton", typeof(RectTransform), typeof(Image), typeof(Button));
            var plate = button.GetComponent<Image>();
            plate.sprite = Placeholder("ButtonPlate", 50f);
            plate.type = Image.Type.Sliced;
            plate.color = new Color(0.9f, 0.8f, 0.7f);
            var style = button.GetComponent<Button>();
            style.targetGraphic = plate;
            style.transition = Selectable.Transition.SpriteSwap;
            style.spriteState = new SpriteState { selectedSprite = Placeholder("ButtonSelected", 50f) };
            Label(button.transform, "", 28f);
            Resources.Register("UI/OverlayElementButton", button);

            var message = new GameObject("OverlayMessage", typeof(RectTransform));
            var buttons = new GameObject("Buttons", typeof(RectTransform));
            buttons.transform.SetParent(message.transform, false);
            var cancel = new GameObject("Cancel", typeof(RectTransform), typeof(Image), typeof(Button));
            cancel.transform.SetParent(buttons.transform, false);
            cancel.GetComponent<Button>().targetGraphic = cancel.GetComponent<Image>();
            cancel.GetComponent<Image>().sprite = plate.sprite;
            Label(cancel.transform, "Cancel", 30f);
            Resources.Register("UI/OverlayMessage", message);

            var atlas = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            atlas.name = "Resources atlas";
            foreach (ResourceType type in Enum.GetValues(typeof(ResourceType)))
                if (type != ResourceType.none)
                {
                    Sprite icon = Placeholder(type.ToString());
                    RaceManager.Instance.data[type] = new ResourceData(type.ToString());
                    RaceManager.Instance.icons[type] = icon;
                    atlas.spriteCharacterTable.Add(new TMP_SpriteCharacter { name = icon.name, glyph = new TMP_SpriteGlyph { sprite = icon } });
                }
            atlas.spriteCharacterTable.Add(new TMP_SpriteCharacter { name = "IconWorking", glyph = new TMP_SpriteGlyph { sprite = Placeholder("IconWorking") } });
            atlas.UpdateLookupTables();
            TMP_Settings.defaultSpriteAsset = atlas;
        }
    }
}
