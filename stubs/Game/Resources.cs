/*
 * Stands in for the game: resources, recipes, storage and the race's
 * resource data. Plain state that the host sets; the getters read it back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SuperFantasyKingdom
{
    public enum ResourceType { none = 0, Wood, Stone, Planks, Grain, Bread }

    public struct ResourceAmount
    {
        public ResourceType type;
        public int amount;
    }

    public struct CraftingRecipe
    {
        public ResourceType product;
        public ResourceAmount[] ingredients;
    }

    /// <summary>Capacity, stock and announced amounts, one slot per resource type.</summary>
    public sealed class ResourceStorage
    {
        private static readonly int Slots = Enum.GetValues(typeof(ResourceType)).Length;
        public int[] spaces = new int[Slots];
        public int[] quantities = new int[Slots];
        public int[] announced = new int[Slots];

        public int[] GetStorageSpaces() { return spaces; }
        public int GetStorageSpace(ResourceType type) { return spaces[(int)type]; }
        public int[] GetAllResourceQuantity() { return quantities; }
        public int GetAnnouncedResourceQuantity(ResourceType type) { return announced[(int)type]; }
        public int SpaceForResource(ResourceType type, bool includeAnnounced) { return spaces[(int)type] - quantities[(int)type]; }
    }

    public sealed class ResourceData
    {
        private readonly string displayName;
        public ResourceData(string displayName) { this.displayName = displayName; }
        public string GetName() { return displayName; }
    }

    public sealed class RaceManager : MonoBehaviour
    {
        public static RaceManager Instance { get; private set; }
        internal readonly Dictionary<ResourceType, ResourceData> data = new Dictionary<ResourceType, ResourceData>();
        internal readonly Dictionary<ResourceType, Sprite> icons = new Dictionary<ResourceType, Sprite>();

        private void Awake() { Instance = this; }

        public ResourceData GetResourceData(ResourceType type) { return data.TryGetValue(type, out ResourceData found) ? found : null; }
        public Sprite GetResourceIcon(ResourceType type) { return icons.TryGetValue(type, out Sprite found) ? found : null; }
    }
}

namespace SuperFantasyKingdom.Weather
{
    public enum WeatherTypes { Clear = 0, Rain, Snow, Storm }
}
