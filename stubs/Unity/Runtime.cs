/*
 * Stand-in for the Unity engine: screen, time, resources, cameras and canvases, sprites and
 * textures, renderers and 2D colliders. Nothing is drawn. Stand-in only: Screen.safeArea is settable
 * (it defaults to the whole 1920 by 1080 screen); Resources.Register fills the
 * registry that Resources.Load reads; Shader.Register ships a shader name; Sprite's packing
 * properties are settable; Camera maps orthographically at Camera.PixelsPerUnit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Screen
    {
        private static Rect? safe;
        /// <summary>
        /// The size is fixed at 1920 by 1080 and changes only through Reset, whereas Unity reports
        /// the real size of the window or display.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static Rect safeArea { get { return safe ?? new Rect(0f, 0f, width, height); } set { safe = value; } }
        internal static void Reset() { width = 1920; height = 1080; safe = null; }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// This is settable and starts at "1.0", whereas Unity's Application.version is read-only
        /// and comes from the player settings.
        /// </summary>
        public static string version { get; set; } = "1.0";
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> registry = new Dictionary<string, Object>();
        public static void Register(string path, Object asset) { registry[path] = asset; }
        public static T Load<T>(string path) where T : Object
        {
            return registry.TryGetValue(path, out Object asset) ? asset as T : null;
        }
        internal static void Clear() { registry.Clear(); }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform node = transform.parent; node != null; node = node.parent)
                    root = node.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    /// <summary>An orthographic camera: the screen centre is the camera's position.</summary>
    public sealed class Camera : Behaviour
    {
        public const float PixelsPerUnit = 100f;

        /// <summary>x, y in screen pixels; z is the point's depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 offset = world - transform.position;
            return new Vector3(Screen.width / 2f + offset.x * PixelsPerUnit,
                Screen.height / 2f + offset.y * PixelsPerUnit, offset.z);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Without a camera, world x and y are screen pixels (a screen-space overlay).</summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 world)
        {
            return camera == null ? new Vector2(world.x, world.y) : (Vector2)camera.WorldToScreenPoint(world);
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpritePackingMode { Tight, Rectangle }
    public enum SpritePackingRotation { None, Any }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        /// <summary>
        /// The mip chain is turned off here, whereas Unity's two-argument constructor makes an
        /// RGBA32 texture with mipmaps.
        /// </summary>
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            // The format and mipChain arguments are ignored, and only the pixel array is kept.
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// An array of any length is accepted, even after Apply has made the texture unreadable;
        /// Unity throws for a wrong-sized array and for an unreadable texture.
        /// </summary>
        public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored; the only effect is that the pixels are
        /// dropped when makeNoLongerReadable is set.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public bool packed { get; set; }
        public SpritePackingMode packingMode { get; set; } = SpritePackingMode.Rectangle;
        public SpritePackingRotation packingRotation { get; set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // The pivot, extrude, meshType and border arguments are dropped, and no check is made
            // that the rect lies inside the texture.
            return new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shipped = new Dictionary<string, Shader>();
        public static void Register(string name) { shipped[name] = new Shader { name = name }; }
        public static Shader Find(string name) { return shipped.TryGetValue(name, out Shader shader) ? shader : null; }
    }

    public sealed class Material : Object
    {
        /// <summary>
        /// The shader is ignored, and the material keeps only a main texture.
        /// </summary>
        public Material(Shader shader) { }
        public Texture mainTexture { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger;

        public abstract Bounds bounds { get; }

        public bool OverlapPoint(Vector2 point)
        {
            Bounds area = bounds;
            return point.x >= area.min.x && point.x <= area.max.x && point.y >= area.min.y && point.y <= area.max.y;
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one, offset;

        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return new Bounds(transform.position + Vector3.Scale(scale, offset), Vector3.Scale(scale, size));
            }
        }
    }

    public static class Physics2D
    {
        /// <summary>Every active, enabled collider on a layer of the mask that the circle touches.</summary>
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask)
        {
            return Engine.Objects.Where(o => o.activeInHierarchy && (layerMask & (1 << o.layer)) != 0)
                .SelectMany(o => o.components).OfType<Collider2D>()
                .Where(c => c.enabled && Touches(c.bounds, point, radius)).ToArray();
        }

        private static bool Touches(Bounds area, Vector2 point, float radius)
        {
            float dx = point.x - Mathf.Clamp(point.x, area.min.x, area.max.x);
            float dy = point.y - Mathf.Clamp(point.y, area.min.y, area.max.y);
            return dx * dx + dy * dy <= radius * radius;
        }
    }
}
