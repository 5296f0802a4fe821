/*
 * Works out a short bottleneck message for a building and provides the UI helpers around it.
 * ProductionStatus.ReadStyled runs a fixed sequence of checks and returns the first message that
 * applies, or null when nothing blocks production. Resource icons come from a caller-supplied
 * sprite-to-tag function. ResourceIcon turns a sprite into TextMeshPro rich text, either by
 * reusing a glyph already in the label's atlas or by registering a one-sprite asset that is cached
 * per sprite. SteppedButton overlays a generated sliced edge that follows the button's selection
 * state, and VisitPoint picks a standing point using a caller-supplied clearance test.
 */
using System;
using System.Collections.Generic;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Weather;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProductionBottlenecks
{
    internal static class ProductionStatus
    {
        /// <summary>
        /// Unstyled variant: with no glyph function, the "No worker assigned" and "Output storage
        /// full" messages carry no icon, and shortage icons are placed inside the label rather than
        /// in front of the text.
        /// </summary>
        internal static string Read(BuildingCity city, Func<Sprite, string> iconTag)
        {
            return ReadStyled(city, iconTag, null, false);
        }

        /// <summary>
        /// The order of checks decides which message wins, so weather is tested before anything
        /// else. A null result means there is no bottleneck to report.
        /// </summary>
        internal static string ReadStyled(BuildingCity city, Func<Sprite, string> iconTag, Func<string, string> glyphTag, bool leadingIcon)
        {
            if (city.GetWeatherRestriction() != WeatherTypes.NONE)
                return "Waiting for better weather";

            SpriteRenderer idleMarker = city.GetOutOfWorkRenderer();
            // A building counts as idle only when its out-of-work marker exists, is enabled and is
            // active in the hierarchy.
            bool idle = idleMarker != null && idleMarker.enabled && idleMarker.gameObject.activeInHierarchy;
            bool hasWorkers = city.GetCurrentlyWorking() > 0 || city.IsUpgradeWorking() || city.GetCurrentlyInside() > 0;
            ResourceType missing = city.GetMissingResource();

            // Working buildings exit early. When the building has no marker, idleness cannot be
            // observed, so an exit also requires that no resource is reported missing.
            if (hasWorkers && !idle && (idleMarker != null || missing == ResourceType.NONE))
                return null;

            List<CraftingRecipe> recipes = city.GetCraftingRecipes(false);
            // A null recipe list counts as zero recipes.
            bool productive = city.IsProducer() || city.IsProcessor() || (recipes?.Count ?? 0) > 0;
            if (!productive && !idle && missing == ResourceType.NONE)
                return null;

            // This defaults to the recipe being crafted. A demand building that has neither
            // started nor is crafting uses the head of its queue instead.
            int index = city.GetCurrentlyCrafting();
            if (city is BuildingDemand demand)
            {
                if (demand.IsCrafting() && !idle)
                    return null;
                if (!demand.IsStarted() && !demand.IsCrafting())
                {
                    List<int> queue = demand.GetQueue();
                    if (queue == null || queue.Count == 0)
                        return idle ? "Queue a task" : null;
                    index = queue[0];
                }
            }

            // The unsigned cast rejects negative and too-large indices in one comparison; for
            // example, index -1 becomes a huge uint and yields no recipe.
            CraftingRecipe? recipe = recipes != null && (uint)index < (uint)recipes.Count ? recipes[index] : (CraftingRecipe?)null;
            // Buildings with recipes, and all crafting buildings, take their output from the
            // chosen recipe. Others use their single resource, and a null recipe list makes the
            // left test false.
            ResourceType output = recipes?.Count > 0 || city is BuildingCrafting ? recipe?.product ?? ResourceType.NONE : city.GetResource();
            // A product that is not real is cleared, so the storage checks below are skipped for
            // it.
            if (output != ResourceType.NONE && city is BuildingCrafting craftingBuilding && !craftingBuilding.IsProductReal(output))
                output = ResourceType.NONE;

            ResourceStorage storage = city.GetStorage();
            int[] storageSpaces = storage != null ? storage.GetStorageSpaces() : null;
            // The output is storable only if its index fits the storage-space array and the
            // building has positive capacity for it.
            bool outputIsStorable = output != ResourceType.NONE && storageSpaces != null && (uint)output < (uint)storageSpaces.Length && storage.GetStorageSpace(output) > 0;
            // A working crafting building that already has some of its output announced is treated
            // as flowing normally.
            if (!idle && outputIsStorable && city is BuildingCrafting && storage.GetAnnouncedResourceQuantity(output) > 0)
                return null;

            // The worker check is skipped for outside buildings and the generating or vein types.
            // Small buildings whose upgrade can be activated report while the upgrade is inactive.
            // All others report when they allow workers but have no possible workers and no
            // possible jobs.
            if (!(city.IsOutside() || city is BuildingGeneratingg || city is BuildingVeinGenerate || city is BuildingVeinGenerateMorning) && (productive || idle))
                if (city.GetBuildingSize() == BuildingSize.SMALL && city.CanUpgradeBeActivated() ? !city.IsUpgradeActive() : city.GetMaxWorkers() > 0 && city.GetPossibleWorkers() == 0 && city.GetPossibleJobs() == 0)
                    return WithIcon(glyphTag != null ? glyphTag("IconWorking") : null, "No worker assigned");

            // The output is reported full when its remaining space is zero or negative. A resource
            // icon is added only in styled mode.
            if (outputIsStorable && storage.SpaceForResource(output, false) <= 0)
                return WithIcon(Icon(RaceManager.Instance?.GetResourceIcon(output), glyphTag != null ? iconTag : null), "Output storage full");

            if (missing != ResourceType.NONE)
                return FormatShortage(city, missing, city is BuildingDemand demand2 && demand2.IsCrafting() ? (CraftingRecipe?)null : recipe, iconTag, leadingIcon);

            // An idle building with workers is "Work blocked", an idle one without workers is
            // "Idle", and otherwise null is returned.
            return idle ? hasWorkers ? "Work blocked" : "Idle" : null;
        }

        private static string Icon(Sprite sprite, Func<Sprite, string> tag)
        {
            return sprite != null && tag != null ? tag(sprite) : null;
        }

        private static string WithIcon(string icon, string text)
        {
            return icon != null ? icon + " " + text : text;
        }

        /// <summary>
        /// Builds the shortage text, adding a numeric deficit only when the recipe and the stored
        /// quantities make one computable.
        /// </summary>
        private static string FormatShortage(BuildingCity city, ResourceType missing, CraftingRecipe? recipe, Func<Sprite, string> iconTag, bool leadingIcon)
        {
            RaceManager races = RaceManager.Instance;
            ResourceData data = races != null ? races.GetResourceData(missing) : null;
            Sprite sprite = races != null ? races.GetResourceIcon(missing) : null;
            string name = data != null ? data.GetName() : null;
            string icon = Icon(sprite, iconTag);
            // In leading mode the icon goes in front of the whole message; otherwise it is already
            // part of the label.
            string Message(string text) => leadingIcon ? WithIcon(icon, text.TrimEnd()) : text;
            // With neither a resource name nor an icon, only a generic message is possible.
            if (string.IsNullOrEmpty(name) && icon == null)
                return "Missing resource";

            string marked = leadingIcon ? name : WithIcon(icon, name);
            string label = marked?.TrimEnd();

            ResourceAmount[] ingredients = recipe?.ingredients;
            ResourceStorage storage = city.GetStorage();
            int[] stored = storage != null ? storage.GetAllResourceQuantity() : null;

            if (ingredients != null && stored != null && (uint)missing < (uint)stored.Length)
            {
                int required = 0;
                foreach (ResourceAmount ingredient in ingredients)
                    if (ingredient.type == missing)
                    {
                        // A second entry for the same resource, or a non-positive amount, makes
                        // the count ambiguous, so no number is shown.
                        if (required > 0 || ingredient.amount <= 0)
                            return Message("Needs " + label);
                        required = ingredient.amount;
                    }

                // A non-empty recipe that does not list the missing resource means the shortage
                // comes from elsewhere.
                if (required == 0 && ingredients.Length != 0)
                    return Message("Reported shortage of " + label);

                int available = city.GetResourceQuantity(missing, false);
                // For example, required 5 and available 2 gives "Needs 3 Wood". A negative
                // available quantity skips the count.
                if (available >= 0 && required > available)
                    return Message("Needs " + (required - available) + " " + label);
                // The game reports the resource missing even though enough is on hand.
                if (required > 0 && available >= required)
                    return Message("Reported shortage of " + label);
            }

            // This is also reached for an empty ingredient list, where required stays 0 and
            // neither numeric branch fires.
            return Message("Needs " + label);
        }
    }

    /// <summary>
    /// Recognises the game's own resource sprites in rich text. Exact atlas membership maps the
    /// sprite to the game's existing glyph, rather than duplicating its texture. Any
    /// unrecognised sprite is registered once as its own TMP sprite asset.
    /// </summary>
    internal static class ResourceIcon
    {
        /// <summary>
        /// Maps each unrecognised sprite to its generated tag so its sprite asset is created and
        /// registered at most once.
        /// </summary>
        private static readonly Dictionary<Sprite, string> CustomTags = new Dictionary<Sprite, string>();
        /// <summary>
        /// Characters that would break the quoted name attribute of a sprite tag.
        /// </summary>
        private const string InvalidName = "\"<>";

        /// <summary>
        /// The hash search can land on a different sprite that shares the name or the hash. This
        /// passes only if the found index also resolves by name and its glyph holds exactly this
        /// sprite.
        /// </summary>
        internal static bool MatchesGlyph(TMP_SpriteAsset atlas, int index, string name, Sprite sprite)
        {
            return atlas != null && index >= 0 && index < atlas.spriteCharacterTable.Count &&
                   atlas.GetSpriteIndexFromName(name) == index &&
                   atlas.spriteCharacterTable[index]?.glyph is TMP_SpriteGlyph glyph &&
                   glyph.sprite == sprite;
        }

        /// <summary>The game's own named sprite reference for a resource, if its atlas has one.</summary>
        internal static string Glyph(TMP_Text label, string name)
        {
            TMP_SpriteAsset atlas = label?.spriteAsset ?? TMP_Settings.defaultSpriteAsset;
            // Searches the label's atlas and its fallbacks by name hash. It checks only that the
            // name exists, not which sprite it holds.
            return atlas != null && TMP_SpriteAsset.SearchForSpriteByHashCode(atlas, TMP_TextUtilities.GetSimpleHashCode(name), true, out int index) != null && index >= 0 ? "<sprite name=\"" + name + "\">" : null;
        }

        internal static string Tag(TextMeshProUGUI label, Sprite sprite)
        {
            // Without rich text, a tag would be shown as literal characters.
            if (label == null || !label.richText)
                return null;

            string name = sprite.name;
            TMP_SpriteAsset atlas = label.spriteAsset != null ? label.spriteAsset : TMP_Settings.defaultSpriteAsset;
            if (atlas != null && !string.IsNullOrEmpty(name) && name.IndexOfAny(InvalidName.ToCharArray()) < 0 &&
                MatchesGlyph(TMP_SpriteAsset.SearchForSpriteByHashCode(atlas, TMP_TextUtilities.GetSimpleHashCode(name), true, out int index), index, name, sprite))
                return "<sprite name=\"" + name + "\">";

            // The cache is consulted only after the atlas check, so sprites the atlas already
            // holds never get a custom asset.
            if (CustomTags.TryGetValue(sprite, out string cached))
                return cached;
            // A tightly packed or rotated atlas sprite cannot be described by its texture
            // rectangle, so no asset is built for it.
            if (sprite.texture == null || (sprite.packed && (sprite.packingMode != SpritePackingMode.Rectangle || sprite.packingRotation != SpritePackingRotation.None)))
                return null;

            Rect rect = sprite.textureRect;
            Shader shader = Shader.Find("TextMeshPro/Sprite");
            if (shader == null || rect.width <= 0f || rect.height <= 0f)
                return null;

            string suffix = "ProductionBottlenecks_" + sprite.GetInstanceID();
            // Underscores are appended until the name's hash is not already registered, so an
            // existing sprite asset is never shadowed.
            while (MaterialReferenceManager.TryGetSpriteAsset(TMP_TextUtilities.GetSimpleHashCode(suffix), out _))
                suffix += "_";

            TMP_SpriteAsset asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            asset.name = suffix;
            asset.spriteSheet = sprite.texture;
            asset.material = new Material(shader) { mainTexture = sprite.texture };
            asset.spriteInfoList = new List<TMP_Sprite>
            {
                new TMP_Sprite
                {
                    // The single entry sits at index 0, and its metrics equal the sprite's texture
                    // rectangle at scale 1.
                    name = "Resource",
                    sprite = sprite,
                    x = rect.x,
                    y = rect.y,
                    width = rect.width,
                    height = rect.height,
                    yOffset = rect.height,
                    xAdvance = rect.width,
                    scale = 1f,
                },
            };
            // The lookup tables are built before registration so the tag resolves on first use.
            asset.UpdateLookupTables();
            MaterialReferenceManager.AddSpriteAsset(TMP_TextUtilities.GetSimpleHashCode(suffix), asset);

            string tag = "<sprite=\"" + suffix + "\" index=0>";
            CustomTags.Add(sprite, tag);
            return tag;
        }
    }

    /// <summary>
    /// The game's interface buttons keep their texture for every state. This adds a sliced
    /// edge, scaled to the owning plate, that shows in active states; its centre is left
    /// transparent, so no colour is drawn inside the skinned artwork.
    /// </summary>
    internal sealed class SteppedButton : Button
    {
        /// <summary>
        /// One generated edge sprite is shared by every button.
        /// </summary>
        private static Sprite steppedEdge;
        private Image edge;
        private bool allActiveStates;

        internal void SetUpEdge(Image plate, bool needsUntintedEdge)
        {
            // The plate's sprite is needed for the pixels-per-unit ratio below.
            if (plate.sprite == null)
                return;

            allActiveStates = needsUntintedEdge;
            // A child that fills the button through full-stretch anchors and zero offsets.
            GameObject layer = new GameObject("Active edge", typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)layer.transform;
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            edge = layer.GetComponent<Image>();
            edge.sprite = GetEdge();
            edge.type = Image.Type.Sliced;
            // Matches the edge border's on-screen thickness to the plate's. For example, plate 100
            // ppu × multiplier 2 over edge 100 ppu gives 2.
            edge.pixelsPerUnitMultiplier = plate.pixelsPerUnitMultiplier * plate.sprite.pixelsPerUnit / edge.sprite.pixelsPerUnit;
            // Clicks pass through the overlay to the button.
            edge.raycastTarget = false;
            // Applies the current state at once instead of waiting for the next transition.
            UpdateEdge(currentSelectionState);
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);
            UpdateEdge(state);
        }

        private void UpdateEdge(SelectionState state)
        {
            // Pressed always shows the edge; highlighted and selected show it only when requested
            // at setup.
            if (edge != null)
                edge.enabled = state == SelectionState.Pressed ||
                               allActiveStates && (state == SelectionState.Highlighted || state == SelectionState.Selected);
        }

        private static Sprite GetEdge()
        {
            if (steppedEdge != null)
                return steppedEdge;

            // W is white, K is near-black, and a space stays at the default transparent Color32.
            // The pattern is symmetric, so the bottom-up row order of SetPixels32 does not matter.
            const string art =
                "  W  " +
                " WKW " +
                "WK KW" +
                " WKW " +
                "  W  ";
            Color32[] pixels = new Color32[art.Length];
            for (int i = 0; i < art.Length; i++)
            {
                if (art[i] == 'W')
                    pixels[i] = Color.white;
                if (art[i] == 'K')
                    pixels[i] = new Color32(6, 6, 8, 255);
            }

            Texture2D texture = new Texture2D(5, 5, TextureFormat.RGBA32, false);
            texture.name = "Production Bottlenecks button edge";
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(pixels);
            // Passing true frees the CPU-side pixel copy once the texture is uploaded.
            texture.Apply(false, true);
            // A 2-pixel border on each side of the 5-pixel texture leaves the single transparent
            // middle pixel as the sliced centre.
            steppedEdge = Sprite.Create(texture, new Rect(0f, 0f, 5f, 5f), Vector2.one * 0.5f, 100f, 0u, SpriteMeshType.FullRect, Vector4.one * 2f);
            return steppedEdge;
        }
    }

    /// <summary>
    /// Picks where a visitor stands at a building. Without a trigger only the exact pivot is
    /// used. With one, the centre is tried first, then the pivot, then nearby points taken from
    /// the building's own footprint, so the fallback remains building-relative.
    /// </summary>
    internal static class VisitPoint
    {
        internal const float Clearance = 0.18f;

        /// <summary>
        /// clear is the caller's test of whether a point is free. The method returns the first
        /// point that passes, or null.
        /// </summary>
        internal static (float X, float Y)? Choose((float X, float Y) center, (float X, float Y) pivot,
            float halfWidth, float halfHeight, bool trigger, Func<float, float, bool> clear)
        {
            if (!trigger)
                return clear(pivot.X, pivot.Y) ? pivot : ((float X, float Y)?)null;
            if (clear(center.X, center.Y))
                return center;

            // The pivot is skipped when it equals the centre, which has already been tested.
            if (pivot != center && clear(pivot.X, pivot.Y))
                return pivot;

            // Offsets are proportional fractions of the building's half extents.
            foreach (float fraction in new[] { 0.5f, 0.85f })
                for (int y = -1; y <= 1; y++)
                    for (int x = -1; x <= 1; x++)
                        if (x != 0 || y != 0)
                        {
                            (float X, float Y) offset = (center.X + x * halfWidth * fraction, center.Y + y * halfHeight * fraction);
                            // The ring at 0.5 of the half extents is tried before 0.85, with eight
                            // neighbours each, for up to 16 candidates. For example, centre (10,5)
                            // with halves 2 and 1 first tries (9,4.5).
                            if (clear(offset.X, offset.Y))
                                return offset;
                        }

            return null;
        }
    }
}
