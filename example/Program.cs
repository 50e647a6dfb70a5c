/*
 * Example host: does BepInEx's and the game's part for the plug-in and no more. It loads the plug-in and the
 * two optional plug-in stand-ins through the Chainloader, builds an ObjectDB whose Hammer holds five pieces,
 * runs frames until the icons are done, prints each piece's icon, then hovers over and uses the Fermenter
 * through its collider child. Icons are cached under $VALHEIM_SAVE_DIR/HarnessPrefabs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HarnessPrefabs.Example;

public static class Program
{
    public static void Main()
    {
        foreach (GameObject prefab in Run())
        {
            Sprite? icon = prefab.GetComponent<Piece>().m_icon;
            Console.WriteLine($"{prefab.name}: {(icon == null ? "no icon" : icon.name.Length > 0 ? "icon " + icon.name : $"{icon.texture.width}x{icon.texture.height} image icon")}");
        }
        foreach ((string line, object answer) in Hover())
            Console.WriteLine($"{line}: {answer}");
    }

    /// <summary>Loads the plug-ins, fills ObjectDB with the Hammer and its pieces, and runs ten frames.</summary>
    public static List<GameObject> Run()
    {
        Chainloader.Load(typeof(VNEI.Plugin));
        Chainloader.Load(typeof(Jotunn.Main));
        Chainloader.Load(typeof(HarnessPrefabsPlugin));
        Sprite hammerIcon = Icon("hammer");
        List<GameObject> pieces = new()
        {
            Prefab("piece_chest", hammerIcon, new(0, 0, 0), new(1.6f, 1.6f, 1)),
            Prefab("piece_table", null, new(0, 0, 0), new(1.6f, 1, 1)),
            Prefab("piece_banner", null, new(0.5f, 0.3f, 0), new(0.6f, 0.4f, 1)),
            Prefab("piece_ghost", Icon("mapicon_hildir1"), new(0, 0, 0), new(1, 1, 1)),
            Prefab("fermenter", Icon("fermenter"), new(0, 0, 0), new(1, 1, 1)),
        };
        pieces[0].AddComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Icon("chest") };
        VNEI.Logic.Indexing.Add(new VNEI.Logic.Item(pieces[1], Icon("table")));
        Jotunn.Utils.ModQuery.Add(new Jotunn.Utils.ModPrefab(pieces[2], new BepInPlugin("example.banners", "Banners", "1.0.0")));
        pieces[3].GetComponent<MeshRenderer>().enabled = false;
        pieces[4].AddComponent<Fermenter>();
        GameObject lid = new("lid");
        lid.AddComponent<Collider>();
        lid.transform.parent = pieces[4].transform;

        GameObject hammer = new("Hammer");
        hammer.SetActive(false);
        ItemDrop.ItemData.SharedData shared = hammer.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_icons = new[] { hammerIcon };
        shared.m_buildPieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        shared.m_buildPieces.m_pieces.AddRange(pieces);
        new GameObject("_GameMain").AddComponent<ObjectDB>().m_items.Add(hammer);
        for (int frame = 0; frame < 10; frame++)
            EngineLoop.Frame();
        return pieces;
    }

    /// <summary>Places a Fermenter and a loose lid, and hovers over and uses each lid as the game would.</summary>
    public static List<(string, object)> Hover()
    {
        GameObject placed = Object.Instantiate(ObjectDB.instance!.GetItemPrefab("Hammer")!.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces!.m_pieces.Find(p => p.GetComponent<Fermenter>())!);
        placed.SetActive(true);
        GameObject lid = placed.GetComponentsInChildren<Collider>(true)[0].gameObject;
        GameObject loose = Object.Instantiate(lid);
        Humanoid player = new GameObject("Player").AddComponent<Humanoid>();
        ItemDrop.ItemData mead = new() { m_shared = { m_name = "Mead base" } };
        List<(string, object)> answers = new();
        foreach ((string where, GameObject target) in new[] { ("lid", lid), ("loose lid", loose) })
        {
            Hoverable hoverable = target.GetComponent<Hoverable>();
            Interactable interactable = target.GetComponent<Interactable>();
            answers.Add((where + " hover offset", hoverable.GetHoverOffset()));
            answers.Add((where + " hover name", hoverable.GetHoverName()));
            answers.Add((where + " use item", interactable.UseItem(player, mead)));
            answers.Add((where + " hover text", hoverable.GetHoverText()));
            answers.Add((where + " interact", interactable.Interact(player, false, false)));
        }
        Object.Destroy(placed);
        Object.Destroy(loose);
        return answers;
    }

    public static Sprite Icon(string name)
    {
        Sprite sprite = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    /// <summary>An inactive prefab, so only its copies on the icon stage are rendered.</summary>
    private static GameObject Prefab(string name, Sprite? icon, Vector3 centre, Vector3 size)
    {
        GameObject prefab = new(name);
        prefab.SetActive(false);
        prefab.AddComponent<Piece>().m_icon = icon;
        prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_mesh", vertexCount = 24, bounds = new Bounds(centre, size) };
        prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Custom/Piece")) { name = name + "_mat" } };
        return prefab;
    }
}
