// Stand-ins for the two optional plug-ins that PrefabIconSources reflects into, not those plug-ins: only the
// types and members it looks up by name, each with a name-to-entry registry that the host fills.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace VNEI
{
    [BepInPlugin("com.maxsch.valheim.vnei", "VNEI", "0.0.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static Plugin Current;
        public Sprite noIconSprite = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
        private void Awake() => Current = this;
    }
}

namespace VNEI.Logic
{
    public sealed class Item
    {
        public GameObject prefab;
        public Sprite icon;
        public Item(GameObject prefab, Sprite icon) { this.prefab = prefab; this.icon = icon; }
        /// <summary>An item without an icon shows the plug-in's placeholder.</summary>
        public Sprite GetIcon() => icon ? icon! : Plugin.Current!.noIconSprite;
    }

    public static class Indexing
    {
        private static readonly Dictionary<string, Item> Items = new();
        public static void Add(Item item) => Items[item.prefab.name] = item;
        public static Item GetItem(string name) => Items.GetValueOrDefault(name);
    }
}

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "0.0.1")]
    public sealed class Main : BaseUnityPlugin { }
}

namespace Jotunn.Utils
{
    public sealed class ModPrefab
    {
        public GameObject Prefab { get; }
        public BepInPlugin SourceMod { get; }
        public ModPrefab(GameObject prefab, BepInPlugin sourceMod) { Prefab = prefab; SourceMod = sourceMod; }
    }

    public static class ModQuery
    {
        private static readonly Dictionary<string, ModPrefab> Prefabs = new();
        public static void Add(ModPrefab prefab) => Prefabs[prefab.Prefab.name] = prefab;
        public static ModPrefab GetPrefab(string name) => Prefabs.GetValueOrDefault(name);
    }
}
