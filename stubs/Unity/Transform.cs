/*
 * Stand-in for the Unity engine: Transform and RectTransform. Parents, children and sibling order
 * are real; a position is the parent's position plus the local position (times the parent's
 * scale). RectTransform keeps Unity's anchor, pivot, size and offset formulas: its local position
 * is the anchor reference point in the parent's rect plus anchoredPosition, and its rect is the
 * parent's size between the anchors plus sizeDelta, placed by the pivot. Rotation is not modelled.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        private Vector3 local;
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// This is read-only here, whereas Unity's parent can also be assigned.
        /// </summary>
        public Transform parent { get { return parentTransform; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public virtual Vector3 localPosition { get { return local; } set { local = value; } }

        public Vector3 position
        {
            get { return parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Vector3 lossyScale
        {
            get { return parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale); }
        }

        public Vector3 TransformPoint(Vector3 point) { return position + Vector3.Scale(lossyScale, point); }

        private Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 scale = lossyScale, offset = point - position;
            return new Vector3(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            if (!(parentTransform is null)) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (!(newParent is null)) newParent.children.Add(this);
            // Only the world position is restored, so localScale stays as it was and the world
            // scale follows the new parent; Unity also adjusts the local scale (and rotation) to
            // keep them in world space.
            if (worldPositionStays) position = world;
            Engine.SyncTree(gameObject);
        }

        /// <summary>Finds a descendant by a path of names such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform node = this;
            foreach (string part in path.Split('/'))
            {
                node = node.children.Find(child => child.gameObject.name == part);
                if (node is null) return null;
            }
            return node;
        }

        /// <summary>
        /// A transform without a parent always reports 0 here, whereas Unity gives its index among
        /// the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() { return parentTransform is null ? 0 : parentTransform.children.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            // Root transforms are left alone here, whereas Unity reorders them among the scene's
            // root objects.
            if (parentTransform is null) return;
            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;
        private float depth;

        private Rect ParentRect
        {
            get { return parent is RectTransform rect ? rect.rect : new Rect(0f, 0f, 0f, 0f); }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 reference = AnchorReference();
                return new Vector3(reference.x + anchoredPosition.x, reference.y + anchoredPosition.y, depth);
            }
            set
            {
                Vector2 reference = AnchorReference();
                anchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
                depth = value.z;
            }
        }

        // The point between the anchors, weighted by the pivot, in the parent's local space.
        private Vector2 AnchorReference()
        {
            Rect area = ParentRect;
            return new Vector2(
                area.x + area.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                area.y + area.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
        }

        public Rect rect
        {
            get
            {
                Rect area = ParentRect;
                float width = area.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = area.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect area = ParentRect;
            if (axis == Axis.Horizontal) sizeDelta.x = size - area.width * (anchorMax.x - anchorMin.x);
            else sizeDelta.y = size - area.height * (anchorMax.y - anchorMin.y);
        }

        /// <summary>Fills corners with 0 bottom-left, 1 top-left, 2 top-right, 3 bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect area = rect;
            corners[0] = TransformPoint(new Vector3(area.xMin, area.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(area.xMin, area.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(area.xMax, area.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(area.xMax, area.yMin, 0f));
        }
    }
}
