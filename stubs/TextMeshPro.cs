/*
 * Stand-in for Unity's TextMeshPro package: text labels, sprite assets and their registries. A
 * label's preferred size follows its text (half the font size per character of the longest line,
 * the font size per line; tags count as nothing); nothing is drawn. Sprite assets look their
 * glyphs up by the hash of the name, in fallback assets too. The package's "TextMeshPro/Sprite"
 * shader is registered when the stand-ins load.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Center, MidlineLeft }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_Asset : ScriptableObject { }
    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public string text = "";
        public bool richText = true;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public TMP_SpriteAsset spriteAsset;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public Vector4 margin;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public bool enableAutoSizing;
        public float fontSizeMin, fontSizeMax;

        private string[] Lines
        {
            get { return (richText ? Tags.Replace(text ?? "", "") : text ?? "").Split('\n'); }
        }

        public float preferredWidth { get { return Lines.Max(line => line.Length) * fontSize * 0.5f; } }
        public float preferredHeight { get { return Lines.Length * fontSize; } }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_SpriteGlyph
    {
        public Sprite sprite;
    }

    public class TMP_SpriteCharacter
    {
        public string name;
        public TMP_SpriteGlyph glyph;
    }

    /// <summary>An entry of the older sprite list that UpdateLookupTables turns into characters.</summary>
    public class TMP_Sprite
    {
        public string name;
        public Sprite sprite;
        public float x, y, width, height, yOffset, xAdvance, scale;
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public List<TMP_SpriteCharacter> spriteCharacterTable = new List<TMP_SpriteCharacter>();
        public List<TMP_Sprite> spriteInfoList = new List<TMP_Sprite>();
        public Texture spriteSheet;
        public Material material;
        public List<TMP_SpriteAsset> fallbackSpriteAssets = new List<TMP_SpriteAsset>();
        private Dictionary<int, int> indexByHash = new Dictionary<int, int>();

        /// <summary>Fills the character table from the sprite list when it is empty, then indexes the
        /// characters by the hash of their names (the first of a name wins).</summary>
        public void UpdateLookupTables()
        {
            if (spriteCharacterTable.Count == 0)
                foreach (TMP_Sprite info in spriteInfoList)
                    spriteCharacterTable.Add(new TMP_SpriteCharacter { name = info.name, glyph = new TMP_SpriteGlyph { sprite = info.sprite } });
            indexByHash = new Dictionary<int, int>();
            for (int i = 0; i < spriteCharacterTable.Count; i++)
                indexByHash.TryAdd(TMP_TextUtilities.GetSimpleHashCode(spriteCharacterTable[i].name), i);
        }

        public int GetSpriteIndexFromName(string name)
        {
            return indexByHash.TryGetValue(TMP_TextUtilities.GetSimpleHashCode(name), out int index) ? index : -1;
        }

        /// <summary>The asset holding a glyph of that name hash, this one first, then (when asked)
        /// its fallbacks depth first; null and index -1 when none does.</summary>
        public static TMP_SpriteAsset SearchForSpriteByHashCode(TMP_SpriteAsset spriteAsset, int hashCode,
            bool includeFallbacks, out int spriteIndex)
        {
            return Search(spriteAsset, hashCode, includeFallbacks, new HashSet<TMP_SpriteAsset>(), out spriteIndex);
        }

        private static TMP_SpriteAsset Search(TMP_SpriteAsset asset, int hashCode, bool includeFallbacks,
            HashSet<TMP_SpriteAsset> searched, out int spriteIndex)
        {
            spriteIndex = -1;
            if (asset == null || !searched.Add(asset)) return null;
            if (asset.indexByHash.TryGetValue(hashCode, out spriteIndex)) return asset;
            spriteIndex = -1;
            if (includeFallbacks)
                foreach (TMP_SpriteAsset fallback in asset.fallbackSpriteAssets)
                {
                    TMP_SpriteAsset found = Search(fallback, hashCode, true, searched, out spriteIndex);
                    if (found != null) return found;
                }
            return null;
        }
    }

    public static class TMP_TextUtilities
    {
        /// <summary>A hash of the characters of a name (FNV-1a).</summary>
        public static int GetSimpleHashCode(string s)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in s) hash = (hash ^ c) * 16777619;
                return (int)hash;
            }
        }
    }

    public static class MaterialReferenceManager
    {
        private static readonly Dictionary<int, TMP_SpriteAsset> spriteAssets = new Dictionary<int, TMP_SpriteAsset>();

        public static void AddSpriteAsset(int hashCode, TMP_SpriteAsset spriteAsset) { spriteAssets.TryAdd(hashCode, spriteAsset); }

        public static bool TryGetSpriteAsset(int hashCode, out TMP_SpriteAsset spriteAsset)
        {
            return spriteAssets.TryGetValue(hashCode, out spriteAsset);
        }
    }

    public static class TMP_Settings
    {
        /// <summary>Set by the game.</summary>
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
    }

    internal static class ShippedShaders
    {
#pragma warning disable CA2255 // the package's shader is there as soon as the package is
        [ModuleInitializer]
        internal static void Register() { Shader.Register("TextMeshPro/Sprite"); }
#pragma warning restore CA2255
    }
}
