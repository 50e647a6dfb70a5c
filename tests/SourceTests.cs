/*
 * Tests for PrefabIconSources: which existing icon ExistingIcon picks for a piece, and when
 * GetOwner finds an owner. Each test starts from a fresh save and runs the example Program. The
 * tests then add entries to VNEI's index and an ItemDrop icon on pieces built here.
 */
using System.Collections.Generic;
using HarnessPrefabs.Example;
using UnityEngine;
using VNEI.Logic;
using Xunit;

namespace HarnessPrefabs.Tests;

/// <summary>Which existing icons and owners PrefabIconSources accepts from the piece and the two optional plug-ins.</summary>
public class SourceTests
{
    private static Piece Piece(string name, Sprite? icon = null)
    {
        Piece piece = new GameObject(name).AddComponent<Piece>();
        piece.m_icon = icon;
        return piece;
    }

    [Fact]
    public void ItemDropIconWinsAndGenericIconsAreRefused()
    {
        JobTests.FreshSave();
        Program.Run();
        // hammer holds an icon that belongs to an existing item.
        Sprite own = Program.Icon("own"), hammer = ObjectDB.instance!.GetItemPrefab("Hammer")!.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
        Piece piece = Piece("source_item");
        Indexing.Add(new Item(piece.gameObject, Program.Icon("vnei")));
        ItemDrop.ItemData.SharedData shared = piece.gameObject.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_icons = new[] { own };
        // An ItemDrop icon of the piece's own takes precedence over the indexed one.
        Assert.Same(own, new PrefabIconSources().ExistingIcon(piece));
        shared.m_icons = new[] { hammer };
        // With the Hammer's icon refused, the result falls back to the indexed "vnei" sprite.
        Assert.Equal("vnei", new PrefabIconSources().ExistingIcon(piece)!.name);
        Indexing.Add(new Item(piece.gameObject, Program.Icon("mapicon_hildir1")));
        // A second indexed entry for the same object, with another sprite, leaves no icon.
        Assert.Null(new PrefabIconSources().ExistingIcon(piece));
    }

    [Fact]
    public void VneiIconOnlyForTheSamePrefabAndNeverPlaceholderOrOwnIcon()
    {
        JobTests.FreshSave();
        List<GameObject> pieces = Program.Run();
        PrefabIconSources sources = new();
        Sprite own = Program.Icon("own");
        Indexing.Add(new Item(Piece("source_vnei").gameObject, Program.Icon("vnei")));
        // The entry belongs to a different object with the same name, so it is not used.
        Assert.Null(sources.ExistingIcon(Piece("source_vnei")));
        Piece placeholder = Piece("source_placeholder");
        // An entry without a sprite gives no icon.
        Indexing.Add(new Item(placeholder.gameObject, null));
        Assert.Null(sources.ExistingIcon(placeholder));
        Piece owned = Piece("source_own", own);
        // The indexed sprite equals the piece's own icon, so it is refused.
        Indexing.Add(new Item(owned.gameObject, own));
        Assert.Null(sources.ExistingIcon(owned));
        Assert.NotNull(sources.GetOwner(pieces[2]));
        // The third prefab from Run has an owner, but an instantiated copy of it has none.
        Assert.Null(sources.GetOwner(Object.Instantiate(pieces[2])));
    }
}
