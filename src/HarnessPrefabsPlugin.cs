/*
 * The plug-in's start. Awake sets the log and the icon sources. Once ObjectDB holds the Hammer, each
 * Hammer piece without a specific icon gets an existing icon, else its cached PNG, else a render
 * that steps once per Update; Fermenter pieces pass hover and interaction from their colliders up.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace HarnessPrefabs;

[BepInPlugin("harness.prefabs", "HarnessPrefabs", "1.0.0")]
public sealed class HarnessPrefabsPlugin : BaseUnityPlugin
{
    internal static ManualLogSource Log = null!;
    private readonly Queue<(Piece Piece, IconSnapshot Snapshot)> _renders = new();
    private PrefabIconSources _sources = null!;
    private Camera _camera = null!;
    private bool _started;

    private void Awake()
    {
        Log = Logger;
        _sources = new PrefabIconSources();
        _camera = new GameObject("HarnessPrefabsCamera").AddComponent<Camera>();
    }

    private void Update()
    {
        if (!_started && ObjectDB.instance?.GetItemPrefab("Hammer") is GameObject hammer)
        {
            _started = true;
            foreach (GameObject prefab in hammer.GetComponent<ItemDrop>()!.m_itemData.m_shared.m_buildPieces!.m_pieces)
                Prepare(prefab);
        }
        if (_renders.Count == 0 || !_renders.Peek().Snapshot.Step(out Sprite sprite)) return;
        (Piece piece, IconSnapshot snapshot) = _renders.Dequeue();
        snapshot.Dispose();
        if (sprite == null) return;
        piece.m_icon = sprite;
        Log.LogInfo($"{piece.name}: rendered icon");
    }

    private void Prepare(GameObject prefab)
    {
        if (prefab.GetComponent<Fermenter>() != null)
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                if (collider.gameObject != prefab && collider.GetComponent<Hoverable>() == null)
                    collider.gameObject.AddComponent<HarnessPrefabsFermenterHoverProxy>();
        Piece piece = prefab.GetComponent<Piece>()!;
        if (PrefabIconSources.IsSpecificIcon(piece.m_icon)) return;
        Sprite? icon = _sources.ExistingIcon(piece);
        string? path = null;
        if (icon == null)
        {
            // Without a save folder the icon is rendered but not cached.
            try { path = PrefabIconPng.PathFor(_sources.GetOwner(prefab), prefab, prefab.name, "Hammer"); }
            catch (IOException exception) { Log.LogWarning("Icon cache: " + exception.Message); }
            icon = path == null ? null : PrefabIconPng.Read(path);
        }
        if (icon == null)
        {
            _renders.Enqueue((piece, new IconSnapshot(prefab, Instantiate(prefab), _camera, path!)));
            return;
        }
        piece.m_icon = icon;
        Log.LogInfo($"{prefab.name}: {(path == null ? "existing" : "cached")} icon");
    }
}
