/*
 * Stands in for the game: its UI. UIManager.Build (stand-in only, called
 * by GameManager.Boot) makes the tooltip, the inspection overlay frame and the resource bar under
 * the Canvas. The tooltip shows a text in a frame sized to it plus 20 by 10 and follows the cursor
 * while asked to; the overlay frame shows a building's panel and hides on close; hovering a
 * building highlights it and shows its title, then the game's own warning. Nothing is drawn.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace SuperFantasyKingdom.UI
{
    public sealed class UIManager : MonoBehaviour
    {
        public static UIManager Instance { get; private set; }
        public bool worldInteractable = true;

        private void Awake() { Instance = this; }

        public bool IsWorldInteractable() { return worldInteractable; }

        internal static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 pivot, Vector2 size, Vector2 position, params System.Type[] components)
        {
            var types = new List<System.Type> { typeof(RectTransform) };
            types.AddRange(components);
            var rect = (RectTransform)new GameObject(name, types.ToArray()).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.pivot = pivot;
            rect.sizeDelta = size; rect.anchoredPosition = position;
            return rect;
        }

        /// <summary>Stand-in only: the game's UI under the Canvas.</summary>
        internal static void Build(Transform canvas)
        {
            Vector2 centre = new Vector2(0.5f, 0.5f), stretchMax = Vector2.one;
            new GameObject("UI", typeof(UIManager), typeof(UIBuildingWarnings)).transform.SetParent(canvas, false);

            RectTransform tooltip = Rect("Tooltip", canvas, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            RectTransform tipFrame = Rect("Frame", tooltip, Vector2.zero, Vector2.zero, new Vector2(0f, 1f), Vector2.zero, Vector2.zero, typeof(Image));
            Art.Label(tipFrame, "", 24f);
            tipFrame.gameObject.SetActive(false);
            tooltip.gameObject.AddComponent<TooltipManager>();

            // The resource bar along the top of the screen.
            RectTransform header = Rect("Header", canvas, new Vector2(0f, 1f), stretchMax, new Vector2(0.5f, 1f), new Vector2(0f, 80f), Vector2.zero, typeof(UIHeader));
            RectTransform resources = Rect("PanelResources", header, Vector2.zero, stretchMax, centre, Vector2.zero, Vector2.zero);
            for (int i = 0; i < 5; i++)
                Rect("Resource " + i, resources, new Vector2(0.3f + 0.1f * i, 0f), new Vector2(0.3f + 0.1f * i, 1f), centre,
                    new Vector2(120f, 0f), Vector2.zero, typeof(Image));

            // The inspection overlay: a frame at the left with its header above the panel.
            RectTransform overlay = Rect("Overlay", canvas, Vector2.zero, stretchMax, centre, Vector2.zero, Vector2.zero);
            RectTransform frame = Rect("Frame", overlay, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(480f, 700f), new Vector2(40f, 0f));
            RectTransform headerContainer = Rect("HeaderContainer", frame, new Vector2(0f, 1f), stretchMax, new Vector2(0.5f, 0f),
                new Vector2(0f, 60f), Vector2.zero);
            RectTransform title = Rect("Header", headerContainer, Vector2.zero, stretchMax, centre, Vector2.zero, Vector2.zero);
            RectTransform panel = Rect("Panel", frame, Vector2.zero, stretchMax, centre, Vector2.zero, Vector2.zero, typeof(Image));
            RectTransform selection = Rect("Content", panel, new Vector2(0f, 1f), stretchMax, new Vector2(0.5f, 1f),
                new Vector2(-30f, 0f), Vector2.zero, typeof(UIOverlayVariable));
            RectTransform bar = Rect("Scrollbar", panel, new Vector2(1f, 0f), stretchMax, new Vector2(1f, 0.5f),
                new Vector2(20f, 0f), Vector2.zero, typeof(Image), typeof(Scrollbar));
            bar.GetComponent<Scrollbar>().direction = Scrollbar.Direction.BottomToTop;
            RectTransform prompt = Rect("CancelPrompt", frame, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f),
                new Vector2(200f, 40f), Vector2.zero);
            prompt.gameObject.SetActive(false);
            frame.gameObject.SetActive(false);
            Art.Label(title, "", 32f);
            overlay.gameObject.AddComponent<OverlayManager>();
        }
    }

    public sealed class TooltipManager : MonoBehaviour
    {
        public enum AnchorPresets { topLeft, bottomCenter }

        public static TooltipManager Instance { get; private set; }
        private TextMeshProUGUI text;
        private RectTransform rectTransform;
        private bool following;

        private void Awake()
        {
            Instance = this;
            rectTransform = (RectTransform)transform.Find("Frame");
            text = rectTransform.GetComponentInChildren<TextMeshProUGUI>(true);
        }

        // While following, the tooltip sits at the cursor.
        private void Update()
        {
            if (following) transform.position = GamepadManager.Instance.GetCursorPosition();
        }

        public bool IsOpen() { return rectTransform.gameObject.activeSelf; }
        public void FollowMouse() { following = true; }
        public void StopFollowMouse() { following = false; }

        /// <summary>Where the frame hangs from the tooltip's point: below it and centred, or to its
        /// lower right.</summary>
        public void SetAnchor(AnchorPresets preset)
        {
            rectTransform.pivot = preset == AnchorPresets.bottomCenter ? new Vector2(0.5f, 1f) : new Vector2(0f, 1f);
        }

        /// <summary>Shows the message in a frame sized to it, at the position unless following.</summary>
        public void Display(string message, Vector3 position, bool instant)
        {
            text.text = message;
            rectTransform.sizeDelta = new Vector2(text.preferredWidth + 20f, text.preferredHeight + 10f);
            if (!following) transform.position = position;
            rectTransform.gameObject.SetActive(true);
        }

        public void Hide()
        {
            following = false;
            rectTransform.gameObject.SetActive(false);
        }
    }

    public class UIBuildingOverlayElement
    {
        public string text;
    }

    public sealed class UIOverlayVariable : MonoBehaviour
    {
        private readonly List<GameObject> generated = new List<GameObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Generate(Building building, List<UIBuildingOverlayElement> elements, string title) { Replace(elements); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Generate(BuildingWorld building, List<UIBuildingOverlayElement> elements, string title) { Replace(elements); }

        // Replaces the elements it generated before with a text line per element.
        private void Replace(List<UIBuildingOverlayElement> elements)
        {
            foreach (GameObject old in generated) Destroy(old);
            generated.Clear();
            foreach (UIBuildingOverlayElement element in elements)
            {
                GameObject line = Instantiate(Resources.Load<GameObject>("UI/OverlayElementText"), transform);
                line.GetComponentInChildren<TextMeshProUGUI>(true).text = element.text;
                generated.Add(line);
            }
        }
    }

    public sealed class OverlayManager : MonoBehaviour
    {
        public static OverlayManager Instance { get; private set; }
        private GameObject frame, cancelButtonPrompt;
        private TextMeshProUGUI header;
        private UIOverlayVariable variable;

        private void Awake()
        {
            Instance = this;
            frame = transform.Find("Frame").gameObject;
            cancelButtonPrompt = frame.transform.Find("CancelPrompt").gameObject;
            header = frame.transform.Find("HeaderContainer/Header").GetComponentInChildren<TextMeshProUGUI>(true);
            variable = frame.GetComponentInChildren<UIOverlayVariable>(true);
        }

        public bool IsOpen() { return frame.activeSelf; }
        public Transform GetOverlaySelection() { return variable.transform; }

        /// <summary>Shows the frame with the title and generates the building's panel.</summary>
        public void OverlayVariable(Building building, List<UIBuildingOverlayElement> elements, string title)
        {
            header.text = title;
            frame.SetActive(true);
            if (building is BuildingWorld world) variable.Generate(world, elements, title);
            else variable.Generate(building, elements, title);
        }

        /// <summary>Hides the frame; true once nothing is open.</summary>
        public bool CloseOverlay(bool playSound)
        {
            frame.SetActive(false);
            cancelButtonPrompt.SetActive(false);
            return true;
        }

        public void Cancel(bool playSound) { CloseOverlay(playSound); }
    }

    /// <summary>The game's own warnings when the pointer enters a building.</summary>
    public sealed class UIBuildingWarnings : MonoBehaviour
    {
        public static UIBuildingWarnings Instance { get; private set; }
        private LocalizedString stringMissing = new LocalizedString("Missing {0}");
        private LocalizedString stringStorageFull = new LocalizedString("Storage full");
        private LocalizedString stringBadWeather = new LocalizedString("Bad weather");

        private void Awake() { Instance = this; }

        /// <summary>Shows a missing resource, bad weather, or a producer's output with no room left.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UIBuildingOnMouseEnter(Building building)
        {
            string warning = null;
            ResourceData missing = building.GetMissingResource() != ResourceType.none
                ? RaceManager.Instance.GetResourceData(building.GetMissingResource()) : null;
            if (missing != null) warning = stringMissing.GetLocalizedString(missing.GetName());
            else if (building.GetWeatherRestriction() != 0) warning = stringBadWeather.GetLocalizedString();
            else if (building.IsProducer() && building.GetStorage().SpaceForResource(building.GetResource(), false) <= 0)
                warning = stringStorageFull.GetLocalizedString();
            if (warning != null) TooltipManager.Instance.Display(warning, GamepadManager.Instance.GetCursorPosition(), false);
        }
    }

    /// <summary>The bar along the top; its PanelResources child holds the resource graphics.</summary>
    public sealed class UIHeader : MonoBehaviour { }
}

namespace SuperFantasyKingdom.Clickable
{
    /// <summary>The building's hover and click surface.</summary>
    public sealed class UIBuildingOverlay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public bool interactable = true;

        private Building Building { get { return GetComponent<Building>(); } }

        public bool IsInteractable() { return interactable; }

        /// <summary>Highlights the building, shows its title, then the game's own warning.</summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            CityManager.Instance.highlighted = Building;
            TooltipManager tip = TooltipManager.Instance;
            tip.FollowMouse();
            tip.SetAnchor(TooltipManager.AnchorPresets.topLeft);
            tip.Display(Building.GetTitle(), eventData.position, false);
            UIBuildingWarnings.Instance.UIBuildingOnMouseEnter(Building);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (CityManager.Instance.highlighted == Building) CityManager.Instance.highlighted = null;
            TooltipManager.Instance.Hide();
        }

        /// <summary>Opens the building's inspection panel.</summary>
        public void Open(bool fromController, string tab)
        {
            BuildingCity city = Building as BuildingCity;
            var elements = new List<UIBuildingOverlayElement>();
            if (city != null) elements.Add(new UIBuildingOverlayElement { text = "Workers " + city.GetCurrentlyWorking() + "/" + city.GetMaxWorkers() });
            OverlayManager.Instance.OverlayVariable(Building, elements, Building.GetTitle());
        }
    }
}
