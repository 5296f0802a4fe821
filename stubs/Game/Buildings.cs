/*
 * Stands in for the game: its buildings. Each getter the plug-in calls
 * reads plain state that the host sets (workers, recipes, queue, missing resource, weather, size,
 * upgrade, outside, icon, title, removal). The stall marker is the child SpriteRenderer that
 * GetOutOfWorkRenderer returns; CityManager.Place builds a building with it.
 */
using System.Collections.Generic;
using SuperFantasyKingdom.Weather;
using UnityEngine;

namespace SuperFantasyKingdom.Buildings
{
    public enum BuildingSize { None, Small, Medium, Large }

    public class Building : MonoBehaviour
    {
        public string title;
        public Sprite icon;
        public bool outside, producer;
        public ResourceType resource, missingResource;
        public WeatherTypes weatherRestriction;
        public ResourceStorage storage = new ResourceStorage();

        public string GetTitle() { return title; }
        public bool IsOutside() { return outside; }
        public bool IsProducer() { return producer; }
        public ResourceType GetResource() { return resource; }
        public ResourceType GetMissingResource() { return missingResource; }
        public WeatherTypes GetWeatherRestriction() { return weatherRestriction; }
        public ResourceStorage GetStorage() { return storage; }
        public SpriteRenderer GetSpriteRenderer() { return GetComponent<SpriteRenderer>(); }
    }

    public class BuildingWorld : Building { }

    public class BuildingCity : Building
    {
        public int currentlyWorking, currentlyInside, maxWorkers, possibleWorkers, possibleJobs, currentlyCrafting;
        public bool processor, upgradeWorking, upgradeCanBeActivated, upgradeActive, shouldRemove;
        public BuildingSize size = BuildingSize.Small;
        public List<CraftingRecipe> recipes;

        public SpriteRenderer GetOutOfWorkRenderer()
        {
            Transform marker = transform.Find("OutOfWork");
            return marker != null ? marker.GetComponent<SpriteRenderer>() : null;
        }

        public int GetCurrentlyWorking() { return currentlyWorking; }
        public int GetCurrentlyInside() { return currentlyInside; }
        public int GetMaxWorkers() { return maxWorkers; }
        public int GetPossibleWorkers() { return possibleWorkers; }
        public int GetPossibleJobs() { return possibleJobs; }
        public int GetCurrentlyCrafting() { return currentlyCrafting; }
        public bool IsProcessor() { return processor; }
        public bool IsUpgradeWorking() { return upgradeWorking; }
        public bool CanUpgradeBeActivated() { return upgradeCanBeActivated; }
        public bool IsUpgradeActive() { return upgradeActive; }
        public bool ShouldRemove() { return shouldRemove; }
        public BuildingSize GetBuildingSize() { return size; }
        public List<CraftingRecipe> GetCraftingRecipes(bool includeLocked) { return recipes; }
        public int GetResourceQuantity(ResourceType type, bool includeAnnounced) { return storage.quantities[(int)type]; }
    }

    public class BuildingCrafting : BuildingCity
    {
        public bool productReal = true;
        public bool IsProductReal(ResourceType type) { return productReal; }
    }

    public class BuildingDemand : BuildingCity
    {
        public bool started, crafting;
        public List<int> queue = new List<int>();

        public bool IsStarted() { return started; }
        public bool IsCrafting() { return crafting; }
        public List<int> GetQueue() { return queue; }
    }

    public class BuildingGeneratingg : BuildingCity { }
    public class BuildingVeinGenerate : BuildingCity { }
    public class BuildingVeinGenerateMorning : BuildingCity { }
}
