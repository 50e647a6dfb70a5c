/*
 * Finds ready-made icons and owning plugins by reflecting into two optional plugins, located by
 * GUID when the object is built, and returns null whenever one is absent or a call fails.
 * ExistingIcon prefers the icon on the piece's own ItemDrop, then the other plugin's icon, and
 * rejects generic sprites such as the Hammer item's icon. A lookup that throws disables its source
 * for the rest of the object's life.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace HarnessPrefabs;

/// <summary>Local source APIs already installed for other items and their owning mods.</summary>
internal sealed class PrefabIconSources
{
    /// <summary>
    /// Each delegate stays null when its plugin is not loaded or the reflected members lack the
    /// expected shape.
    /// </summary>
    private Func<GameObject, Sprite?>? _vnei;
    private Func<GameObject, BepInPlugin?>? _owner;

    internal PrefabIconSources()
    {
        try
        {
            if (Chainloader.PluginInfos.TryGetValue("com.maxsch.valheim.vnei", out PluginInfo? plugin) && plugin.Instance != null)
            {
                Type type = plugin.Instance.GetType();
                MethodInfo? get = type.Assembly.GetType("VNEI.Logic.Indexing")?.GetMethod("GetItem", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                FieldInfo? target = get?.ReturnType.GetField("prefab");
                MethodInfo? icon = get?.ReturnType.GetMethod("GetIcon", Type.EmptyTypes);
                FieldInfo? placeholder = type.GetField("noIconSprite");
                // Field and return types are checked before the delegate is built, so a changed
                // API leaves _vnei null instead of failing on every call.
                if (target?.FieldType == typeof(GameObject) && icon?.ReturnType == typeof(Sprite) && placeholder?.FieldType == typeof(Sprite))
                    _vnei = prefab =>
                    {
                        object? info = get!.Invoke(null, new object[] { prefab.name });
                        // The lookup goes by name only, so the entry must hold this exact prefab
                        // object.
                        if (info == null || (GameObject)target!.GetValue(info)! != prefab) return null;
                        Sprite sprite = (Sprite)icon!.Invoke(info, null)!;
                        // The plugin's placeholder sprite counts as no icon.
                        return sprite != (Sprite)placeholder.GetValue(plugin.Instance) ? sprite : null;
                    };
            }
        }
        catch (Exception exception) { HarnessPrefabsPlugin.Log.LogDebug("VNEI icon API: " + exception.GetBaseException().Message); }
        try
        {
            if (Chainloader.PluginInfos.TryGetValue("com.jotunn.jotunn", out PluginInfo? jotunn) && jotunn.Instance != null)
            {
                MethodInfo? query = jotunn.Instance.GetType().Assembly.GetType("Jotunn.Utils.ModQuery")?.GetMethod("GetPrefab", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (query != null)
                    _owner = prefab =>
                    {
                        object? info = query.Invoke(null, new object[] { prefab.name });
                        GameObject? source = info?.GetType().GetProperty("Prefab")?.GetValue(info) as GameObject;
                        // The owner is returned only when the registered prefab is this very
                        // object.
                        return source != null && source == prefab ? info!.GetType().GetProperty("SourceMod")?.GetValue(info) as BepInPlugin : null;
                    };
            }
        }
        catch (Exception exception) { HarnessPrefabsPlugin.Log.LogDebug("Jotunn prefab source API: " + exception.GetBaseException().Message); }
    }

    internal Sprite? ExistingIcon(Piece piece)
    {
        Sprite[]? native = piece.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
        // Only the first entry of the item's icon array is considered.
        if (native is { Length: > 0 } && IsSpecificIcon(native[0])) return native[0];
        try
        {
            Sprite? vnei = _vnei?.Invoke(piece.gameObject);
            // This path never returns the sprite the piece already uses as its icon.
            return vnei != piece.m_icon && IsSpecificIcon(vnei) ? vnei : null;
        }
        catch (Exception exception) { _vnei = null; HarnessPrefabsPlugin.Log.LogDebug("VNEI icon lookup: " + exception.GetBaseException().Message); }
        return null;
    }
    /// <summary>
    /// Unity's bool conversion treats a destroyed sprite as missing; when ObjectDB or the Hammer
    /// icons are unavailable, only the null and name checks apply.
    /// </summary>
    internal static bool IsSpecificIcon(Sprite? sprite) => sprite && sprite!.name != "mapicon_hildir1" &&
        (ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons is not { Length: > 0 } hammer ||
        sprite != hammer[0]);

    internal BepInPlugin? GetOwner(GameObject prefab)
    {
        // On exception the delegate is dropped, so later calls skip the lookup.
        try { return _owner?.Invoke(prefab); }
        catch (Exception exception) { _owner = null; HarnessPrefabsPlugin.Log.LogDebug("Jotunn prefab source: " + exception.GetBaseException().Message); }
        return null;
    }
}
