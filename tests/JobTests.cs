using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarnessPrefabs.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HarnessPrefabs.Tests;

/// <summary>Each job of the plug-in, run through the example host as the game would start it.</summary>
public class JobTests
{
    /// <summary>Points the save folder at a new empty folder and returns it.</summary>
    internal static string FreshSave()
    {
        string folder = Directory.CreateTempSubdirectory("harness").FullName;
        Environment.SetEnvironmentVariable("VALHEIM_SAVE_DIR", folder);
        return folder;
    }

    internal static List<string> RunLogged(out List<GameObject> pieces)
    {
        List<string> lines = new();
        Action<string> listen = lines.Add;
        ManualLogSource.Written += listen;
        try { pieces = Program.Run(); }
        finally { ManualLogSource.Written -= listen; }
        return lines;
    }

    private static Sprite Icon(GameObject piece) => piece.GetComponent<Piece>().m_icon!;

    [Fact]
    public void StartRunsAwakeAndLogWrites()
    {
        FreshSave();
        List<string> lines = RunLogged(out _);
        Assert.Contains("[Info   :HarnessPrefabs] piece_chest: existing icon", lines);
    }

    [Fact]
    public void PiecesWithoutSpecificIconGetOneAndOthersKeepTheirs()
    {
        FreshSave();
        RunLogged(out List<GameObject> pieces);
        Assert.Equal(new[] { "chest", "table", "", "mapicon_hildir1", "fermenter" }, pieces.Select(p => Icon(p).name));
        Assert.Equal(128, Icon(pieces[2]).texture.width);
    }

    [Fact]
    public void OffCentreRenderIsCroppedAndTransparentRenderKeepsFallback()
    {
        FreshSave();
        List<string> lines = RunLogged(out List<GameObject> pieces);
        IconSnapshot.Footprint footprint = IconSnapshot.Measure(Icon(pieces[2]).texture.GetPixels32());
        Assert.InRange(footprint.Bounds.xMin + footprint.Bounds.xMax, 120, 136);
        Assert.InRange(footprint.Bounds.width, 102, 121);
        Assert.Contains(lines, line => line.StartsWith("[Warning:HarnessPrefabs] Icon render for 'piece_ghost' was fully transparent"));
    }

    [Fact]
    public void RenderIsCachedAsPngAndReadBackOnTheNextStart()
    {
        string save = FreshSave();
        RunLogged(out _);
        string file = Assert.Single(Directory.GetFiles(Path.Combine(save, "HarnessPrefabs", "CachedIcons", "r6")));
        Assert.Matches("^[0-9A-F]{64}\\.png$", Path.GetFileName(file));
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
        Assert.True(texture.LoadImage(File.ReadAllBytes(file)));
        Assert.Equal((128, 128), (texture.width, texture.height));
        List<string> lines = RunLogged(out _);
        Assert.Contains("[Info   :HarnessPrefabs] piece_banner: cached icon", lines);
        Assert.DoesNotContain("[Info   :HarnessPrefabs] piece_banner: rendered icon", lines);
    }

    [Fact]
    public void OwnerFromJotunnChangesTheCacheKey()
    {
        string save = FreshSave();
        RunLogged(out List<GameObject> pieces);
        PrefabIconSources sources = new();
        Assert.Equal("example.banners", sources.GetOwner(pieces[2])!.GUID);
        string owned = PrefabIconPng.PathFor(sources.GetOwner(pieces[2]), pieces[2], "piece_banner", "Hammer");
        Assert.True(File.Exists(owned));
        Assert.NotEqual(owned, PrefabIconPng.PathFor(null, pieces[2], "piece_banner", "Hammer"));
    }

    [Fact]
    public void HoverProxyPassesToFermenterAndAnswersEmptyWithoutOne()
    {
        FreshSave();
        RunLogged(out _);
        Assert.Equal(new object[] { 1f, "Fermenter", true, "Fermenter (Mead base)", true, 0f, "", false, "", false },
            Program.Hover().Select(answer => answer.Item2));
    }
}
