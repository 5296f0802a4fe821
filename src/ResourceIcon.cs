/*
 * Turns a game sprite into a TextMeshPro rich-text sprite tag. It first looks for a matching glyph
 * in the label's own sprite asset, or the default one. If there is none, it builds and registers a
 * one-glyph sprite asset for that sprite and remembers the tag. Glyph only looks up an existing
 * atlas glyph by name and never creates an asset.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ProductionBottlenecks;

/// <summary>
/// A <c>&lt;sprite&gt;</c> tag only renders when the sprite is a glyph of the font asset the label
/// shows it with, so each game sprite gets a one-glyph asset of its own and its tag is cached per
/// sprite.
/// </summary>
internal static class ResourceIcon
{
    /// <summary>
    /// Holds only tags for generated assets; tags for the game's own glyphs are looked up again on
    /// every call.
    /// </summary>
    private static readonly Dictionary<Sprite, string> CustomTags = new Dictionary<Sprite, string>();
    /// <summary>
    /// These characters would break the quoted name attribute, so a name containing any of them
    /// skips the atlas path.
    /// </summary>
    private static readonly char[] InvalidName = new[] { '"', '<', '>' };

    /// <summary>
    /// Whether glyph <paramref name="index"/> of the atlas is <paramref name="sprite"/> under <i>name</i>.
    /// The lookup is the same search the label itself uses later to resolve the tag, so a hit is known to render.
    /// </summary>
    internal static bool MatchesGlyph(TMP_SpriteAsset atlas, int index, string name, Sprite sprite) =>
        atlas != null && index >= 0 && index < atlas.spriteCharacterTable.Count &&
        atlas.GetSpriteIndexFromName(name) == index &&
        atlas.spriteCharacterTable[index]?.glyph is TMP_SpriteGlyph glyph &&
        glyph.sprite == sprite;

    /// <summary>The game's own atlas glyph for a resource, or null if it is not there.</summary>
    internal static string Glyph(TMP_Text label, string name)
    {
        // The search also covers fallback assets, so a glyph found there still gets a tag.
        var asset = label?.spriteAsset ?? TMP_Settings.defaultSpriteAsset;
        if (asset == null) return null;
        return TMP_SpriteAsset.SearchForSpriteByHashCode(asset, TMP_TextUtilities.GetSimpleHashCode(name), true, out var index) != null && index >= 0
            ? $"<sprite name=\"{name}\">"
            : null;
    }

    /// <summary>Null when the sprite could not be shown (no renderable texture, TMP has no sprite shader).</summary>
    internal static string Tag(TextMeshProUGUI label, Sprite sprite)
    {
        // With rich text off, the tag would show as literal text.
        if (label == null || !label.richText) return null;
        var name = sprite.name;
        var asset = label.spriteAsset != null ? label.spriteAsset : TMP_Settings.defaultSpriteAsset;
        // The atlas glyph is used only if its name resolves to the same index in the asset that
        // was found and that glyph holds this exact sprite object.
        if (asset != null && !string.IsNullOrEmpty(name) && name.IndexOfAny(InvalidName) < 0 &&
            MatchesGlyph(TMP_SpriteAsset.SearchForSpriteByHashCode(asset, TMP_TextUtilities.GetSimpleHashCode(name), true, out var atlasIndex),
                         atlasIndex, name, sprite))
            return $"<sprite name=\"{name}\">"; // the game's own glyph: it draws at the label's own size, no metrics needed
        if (CustomTags.TryGetValue(sprite, out var cached)) return cached;
        // Packed sprites work only when packed as rectangles without rotation, so that textureRect
        // maps straight onto the texture.
        if (sprite.texture == null || sprite.packed && (sprite.packingMode == SpritePackingMode.Tight || sprite.packingRotation != SpritePackingRotation.None)) return null;
        var rect = sprite.textureRect;
        var shader = Shader.Find("TextMeshPro/Sprite");
        if (shader == null || rect.width <= 0f || rect.height <= 0f) return null;
        var key = "ProductionBottlenecks_" + sprite.GetInstanceID();
        var hash = TMP_TextUtilities.GetSimpleHashCode(key);
        // Underscores are added until the hash is not yet registered, so a new asset never
        // replaces one already stored under that hash.
        while (MaterialReferenceManager.TryGetSpriteAsset(hash, out _))
        {
            key += "_";
            hash = TMP_TextUtilities.GetSimpleHashCode(key);
        }
        var customAsset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
        customAsset.name = key;
        customAsset.spriteSheet = sprite.texture;
        customAsset.material = new Material(shader) { mainTexture = sprite.texture };
        // The single entry covers the sprite's texture rectangle; yOffset equal to the height puts
        // its top one sprite height above the baseline, and the advance equals its width.
        customAsset.spriteInfoList = new List<TMP_Sprite>
        {
            new TMP_Sprite { name = "Resource", sprite = sprite, x = rect.x, y = rect.y, width = rect.width, height = rect.height, yOffset = rect.height, xAdvance = rect.width, scale = 1f }
        };
        customAsset.UpdateLookupTables();
        // Registering under the hash lets any label resolve the tag by the asset's name, even one
        // not linked to that asset.
        MaterialReferenceManager.AddSpriteAsset(hash, customAsset);
        return CustomTags[sprite] = $"<sprite=\"{key}\" index=0>";
    }
}
