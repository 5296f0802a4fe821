/*
 * Stand-in for the Unity engine: UnityEngine.UI. Graphics, selectables, buttons, scroll views and
 * the layout components hold their data; nothing is drawn and layout groups, content size fitters
 * and masks do not arrange anything. What works: Selectable's state follows pointer and selection
 * events and calls DoStateTransition, Button.onClick runs its listeners, ScrollRect's normalized
 * position moves its content, and LayoutRebuilder sizes each LayoutElement to its preferred height.
 */
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
        public bool preserveAspect;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode;
        public Selectable selectOnUp, selectOnDown;
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite, selectedSprite;
    }

    /// <summary>Copied from button to button; no tint is drawn.</summary>
    public struct ColorBlock { }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler,
        IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected }

        public Graphic targetGraphic;
        public ColorBlock colors;
        public Transition transition = Transition.ColorTint;
        public SpriteState spriteState;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        [NonSerialized] private bool pointerInside, pointerDown, hasSelection;

        /// <summary>
        /// There is no interactable flag and no Disabled state here; Unity's Selectable reports
        /// Disabled before any other state when it is not interactable.
        /// </summary>
        protected SelectionState currentSelectionState
        {
            get
            {
                if (pointerDown) return SelectionState.Pressed;
                if (hasSelection) return SelectionState.Selected;
                return pointerInside ? SelectionState.Highlighted : SelectionState.Normal;
            }
        }

        /// <summary>Drawing is not rebuilt: the stock transition shows nothing here.</summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant) { }

        private void Evaluate() { if (isActiveAndEnabled) DoStateTransition(currentSelectionState, false); }

        /// <summary>
        /// Any pointer button counts, and pressing does not select the object; Unity's Selectable
        /// reacts only to the left button and also makes itself the selected object on press.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { pointerDown = true; Evaluate(); }
        public virtual void OnPointerUp(PointerEventData eventData) { pointerDown = false; Evaluate(); }
        public virtual void OnPointerEnter(PointerEventData eventData) { pointerInside = true; Evaluate(); }
        public virtual void OnPointerExit(PointerEventData eventData) { pointerInside = false; Evaluate(); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; Evaluate(); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; Evaluate(); }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        /// <summary>
        /// No pointer-click or submit handler invokes this here, unlike Unity's Button, so a click
        /// happens only when onClick.Invoke is called directly.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }

        public Direction direction;
        public ScrollEvent onValueChanged = new ScrollEvent();
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;

        private float Extent { get { return Mathf.Max(0f, content.rect.height - viewport.rect.height); } }

        /// <summary>1 shows the top of the content, 0 its bottom.</summary>
        public float verticalNormalizedPosition
        {
            get { return Extent > 0f ? 1f - content.anchoredPosition.y / Extent : 1f; }
            set { content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - value) * Extent); }
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f;
        public float flexibleWidth = -1f;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : UIBehaviour
    {
        public float spacing;
        public bool childControlWidth, childControlHeight;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }

    public class RectMask2D : UIBehaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>Sizes each active LayoutElement under root to its preferred height.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (LayoutElement element in layoutRoot.GetComponentsInChildren<LayoutElement>(false))
                if (element.preferredHeight >= 0f)
                    ((RectTransform)element.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, element.preferredHeight);
        }
    }
}
