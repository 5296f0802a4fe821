/*
 * Diagnoses one building at a time by checking its state in a fixed order: weather first, then
 * whether cycles are running, then its queue, its product, missing staff, full output storage, a
 * missing input, and finally the game's own stall indicator. The first check that matches decides
 * the result, so moving a check changes which reason wins when several apply. The message can
 * carry inline icon tags, built by callbacks the caller passes in, so the status logic never
 * touches the label. A (None, null) result means the building is not listed.
 */
using System.Collections.Generic;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Weather;
using UnityEngine;

namespace ProductionBottlenecks;

/// <summary>Works out from a building's own state why it is not completing production cycles.</summary>
internal static class ProductionStatus
{
    /// <summary>Returns the status message if the building is blocked, or null.</summary>
    internal static string Read(BuildingCity city, System.Func<Sprite, string> iconTag) =>
        ReadStyled(city, iconTag, null, false);

    /// <summary>
    /// A null glyphTag also turns off the output-storage icon, because Diagnose only uses iconTag
    /// for that icon when glyphTag is set.
    /// </summary>
    internal static string ReadStyled(BuildingCity city, System.Func<Sprite, string> iconTag,
                                      System.Func<string, string> glyphTag, bool leadingIcon)
    {
        return Diagnose(city, iconTag, glyphTag, leadingIcon).message;
    }

    /// <summary>
    /// Returns default, which is (None, null), whenever the building is working or not a candidate;
    /// callers treat a null message as "not blocked".
    /// </summary>
    internal static (BlockerKind kind, string message) Diagnose(BuildingCity city,
        System.Func<Sprite, string> iconTag = null, System.Func<string, string> glyphTag = null, bool leadingIcon = false)
    {
        // Weather is checked before everything else, so a weather-restricted building is always
        // reported as waiting for weather, even when it also lacks workers or inputs.
        if (city.GetWeatherRestriction() != WeatherTypes.Clear)
            return (BlockerKind.Weather, "Waiting for better weather");

        // The stall indicator counts only if its renderer is enabled and its object is active in
        // the hierarchy; a disabled renderer counts the same as a missing one.
        var outOfWork = city.GetOutOfWorkRenderer();
        var outOfWorkShown = outOfWork != null && outOfWork.enabled && outOfWork.gameObject.activeInHierarchy;
        // Any worker at work, a running upgrade, or anyone inside counts as producing.
        var producing = city.GetCurrentlyWorking() > 0 || city.IsUpgradeWorking() || city.GetCurrentlyInside() > 0;
        var missing = city.GetMissingResource();
        // A producing building is fine unless the indicator is shown; when it has no indicator
        // renderer at all, a reported missing resource still keeps it in the list.
        if (producing && !outOfWorkShown && (outOfWork != null || missing == ResourceType.none))
            return default; // cycles are being completed

        // Only work buildings take part, unless the game itself shows the building as stalled.
        var recipes = city.GetCraftingRecipes(false);
        // recipes?.Count > 0 is false when recipes is null.
        var isWorkBuilding = city.IsProducer() || city.IsProcessor() || recipes?.Count > 0;
        if (!isWorkBuilding && !outOfWorkShown && missing == ResourceType.none)
            return default;

        var current = city.GetCurrentlyCrafting();
        // A demand building that is crafting is fine unless the indicator says otherwise; one that
        // is neither started nor crafting is judged by the first task in its queue.
        if (city is BuildingDemand demandBuilding)
        {
            if (demandBuilding.IsCrafting() && !outOfWorkShown)
                return default;
            if (!demandBuilding.IsStarted() && !demandBuilding.IsCrafting())
            {
                var queue = demandBuilding.GetQueue();
                if (queue == null || queue.Count == 0)
                    return outOfWorkShown ? (BlockerKind.EmptyQueue, "Queue a task") : default;
                current = queue[0];
            }
        }

        // The recipe being worked decides the product; a building without recipes names its own resource.
        CraftingRecipe? recipe = recipes != null && (uint)current < (uint)recipes.Count
            ? recipes[current]
            : null;
        // A recipe building, or any BuildingCrafting, takes its product only from the recipe
        // selected by current, or none if current is out of range; other buildings name the
        // resource themselves.
        var produces = (recipes?.Count > 0 || city is BuildingCrafting)
            ? recipe?.product ?? ResourceType.none
            : city.GetResource();
        // A product the crafting building does not report as real is cleared, so the
        // output-storage check is skipped for it.
        if (produces != ResourceType.none && city is BuildingCrafting crafting && !crafting.IsProductReal(produces))
            produces = ResourceType.none;
        var storage = city.GetStorage();
        var storageSpaces = storage != null ? storage.GetStorageSpaces() : null;
        // The unsigned casts reject negative values with the same comparison as the upper bound,
        // for example -1 becomes 4294967295; output counts only if the storage has a positive slot
        // for the product.
        var hasOutput = produces != ResourceType.none && storageSpaces != null &&
                        (uint)produces < (uint)storageSpaces.Length && storage.GetStorageSpace(produces) > 0;

        // A crafting building with output announced is still working through it.
        if (!outOfWorkShown && hasOutput && city is BuildingCrafting && storage.GetAnnouncedResourceQuantity(produces) > 0)
            return default;

        // Buildings outside or of the generating and vein types are treated as already at work, so
        // they never get the no-worker message.
        var atWork = city.IsOutside() || city is BuildingGeneratingg or BuildingVeinGenerate or BuildingVeinGenerateMorning;
        if ((isWorkBuilding || outOfWorkShown) && !atWork)
        {
            // A sizeless building whose upgrade can be activated lacks staff when the upgrade is
            // inactive; any other building lacks staff when it has worker slots but no possible
            // workers and no possible jobs.
            var lacksStaff = city.GetBuildingSize() == BuildingSize.None && city.CanUpgradeBeActivated()
                ? !city.IsUpgradeActive()
                : city.GetMaxWorkers() > 0 && city.GetPossibleWorkers() == 0 && city.GetPossibleJobs() == 0;
            if (lacksStaff)
                return (BlockerKind.NoWorker, WithIcon(glyphTag?.Invoke("IconWorking"), "No worker assigned"));
        }
        // Only checked when the building has an output slot; zero or negative remaining space
        // means the product has nowhere to go.
        if (hasOutput && storage.SpaceForResource(produces, false) <= 0)
            return (BlockerKind.OutputFull, WithIcon(
                Icon(RaceManager.Instance?.GetResourceIcon(produces), glyphTag != null ? iconTag : null),
                "Output storage full"));
        // A demand building that is crafting passes no recipe, so its message skips the amount and
        // only names the resource.
        if (missing != ResourceType.none)
            return (BlockerKind.MissingResource,
                FormatShortage(city, missing, city is BuildingDemand demand && demand.IsCrafting() ? null : recipe,
                    iconTag, leadingIcon));
        if (!outOfWorkShown)
            return default;
        // Reached only when the game's indicator is shown but none of the checks above matched.
        return (BlockerKind.Other, producing ? "Work blocked" : "Idle");
    }

    private static string Icon(Sprite sprite, System.Func<Sprite, string> tag) =>
        sprite != null && tag != null ? tag(sprite) : null;

    private static string WithIcon(string icon, string text) => icon == null ? text : icon + " " + text;

    /// <summary>
    /// Describes a reported shortage. When the recipe names a single need for the resource, the message
    /// gives how much is still lacking; when the stock on hand already covers the need, or the recipe does
    /// not name the resource at all, it only repeats the report.
    /// </summary>
    private static string FormatShortage(BuildingCity city, ResourceType missing, CraftingRecipe? recipe,
                                         System.Func<Sprite, string> iconTag, bool leadingIcon)
    {
        var manager = RaceManager.Instance;
        var data = manager != null ? manager.GetResourceData(missing) : null;
        var sprite = manager != null ? manager.GetResourceIcon(missing) : null;
        var name = data != null ? data.GetName() : null;
        var icon = Icon(sprite, iconTag);
        string Message(string text) => leadingIcon ? WithIcon(icon, text.TrimEnd()) : text;
        // If neither a name nor an icon could be read, a generic message is returned instead of an
        // empty resource.
        if (string.IsNullOrEmpty(name) && icon == null) return "Missing resource"; // a level we could not read, not "nothing needed"
        var item = leadingIcon ? name : WithIcon(icon, name);
        item = item?.TrimEnd();
        var ingredients = recipe?.ingredients;
        var storage = city.GetStorage();
        var stock = storage != null ? storage.GetAllResourceQuantity() : null;
        // Amounts are worked out only when the recipe has ingredients, the storage gives a stock
        // array, and the resource indexes into it; otherwise the plain "Needs" message is used.
        if (ingredients != null && stock != null && (uint)missing < (uint)stock.Length)
        {
            var needed = 0;
            foreach (var need in ingredients)
                if (need.type == missing)
                {
                    // A second entry for the same resource, or an entry with a non-positive
                    // amount, makes the shortfall unclear, so no number is given.
                    if (needed > 0 || need.amount <= 0) return Message("Needs " + item); // several needs, or one we cannot weigh
                    needed = need.amount;
                }
            if (needed == 0 && ingredients.Length > 0)
                return Message("Reported shortage of " + item); // this recipe does not name it at all
            var have = city.GetResourceQuantity(missing, false);
            // For example, a need of 5 with 2 on hand gives "Needs 3 " followed by the item; a
            // negative quantity skips this step.
            if (have >= 0 && needed > have) return Message("Needs " + (needed - have) + " " + item);
            if (needed > 0 && have >= needed) return Message("Reported shortage of " + item); // the stock in hand covers the need
        }
        return Message("Needs " + item);
    }
}
