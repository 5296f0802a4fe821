/*
 * Stand-in for the Unity engine: UnityEngine.EventSystems. The EventSystem keeps the selection and
 * tells the Selectables that lose or gain it; ExecuteEvents finds the handler of an event. No
 * input module: the game's stand-in and the tests call the handlers directly.
 */
using System;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
    }

    public class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        private GameObject selected;

        public GameObject currentSelectedGameObject { get { return selected; } }

        private void OnEnable() { if (current == null) current = this; }

        /// <summary>Deselects the old object's Selectables, then selects the new one's.</summary>
        public void SetSelectedGameObject(GameObject selection)
        {
            if (ReferenceEquals(selection, selected)) return;
            var data = new BaseEventData(this);
            GameObject old = selected;
            selected = selection;
            if (old != null)
                foreach (IDeselectHandler handler in old.GetComponents<IDeselectHandler>())
                    handler.OnDeselect(data);
            if (selection != null)
                foreach (ISelectHandler handler in selection.GetComponents<ISelectHandler>())
                    handler.OnSelect(data);
        }
    }

    public static class ExecuteEvents
    {
        /// <summary>The nearest object, the given one or a parent, with a handler of T.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform node = root != null ? root.transform : null; node != null; node = node.parent)
                if (node.GetComponent<T>() != null) return node.gameObject;
            return null;
        }
    }
}
