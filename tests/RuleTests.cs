/*
 * Tests for IconSnapshot, its Footprint, PrefabIconPng and RenderIconCache, built on scenes and
 * pixel buffers made here. Stage makes a scene object whose mesh bounds set where the shape sits
 * and how large it is. Snapshot wraps that object with a new camera. Box and Png make 128-pixel
 * buffers and PNG bytes for the measuring and file checks. Two tests call HarnessPrefabsPluginLog
 * first so that a logger exists before the code under test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace HarnessPrefabs.Tests;

/// <summary>The rules the icon jobs rest on: render framing, PNG checks, cache keys and the sweep.</summary>
public class RuleTests
{
    /// <summary>
    /// The mesh bounds are centred at (x, y) with size by size by 1 extent, so the test at 46 can
    /// place a small shape off centre by passing an offset.
    /// </summary>
    private static GameObject Stage(float x, float y, float size)
    {
        GameObject stage = new("stage");
        stage.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "box", bounds = new Bounds(new Vector3(x, y, 0), new Vector3(size, size, 1)) };
        stage.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("s")) };
        return stage;
    }

    /// <summary>
    /// The stage goes in as both of the first two arguments, and the null-forgiving operator
    /// silences the warning for the null last argument.
    /// </summary>
    private static IconSnapshot Snapshot(GameObject stage) => new(stage, stage, new GameObject("camera").AddComponent<Camera>(), null!);

    /// <summary>
    /// Only rows y to y+height-1 and columns x to x+width-1 get colour (9,9,9,alpha); the rest
    /// stays fully transparent. For example, Box(8,8,112,112) fills columns 8 to 119, leaving an
    /// 8-pixel margin on every side. x+width and y+height must stay within 128.
    /// </summary>
    private static Color32[] Box(int x, int y, int width, int height, byte alpha = 255)
    {
        Color32[] pixels = new Color32[128 * 128];
        for (int row = y; row < y + height; row++)
            for (int column = x; column < x + width; column++)
                pixels[row * 128 + column] = new Color32(9, 9, 9, alpha);
        return pixels;
    }

    /// <summary>
    /// SetPixels32 needs exactly size*size pixels, so callers pass a matching buffer.
    /// </summary>
    private static byte[] Png(int size, Color32[] pixels)
    {
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false);
        texture.SetPixels32(pixels);
        return texture.EncodeToPNG();
    }

    [Fact]
    public void CentredFrameFinishesInOneStepAndRejectedRefinementKeepsFirstFrame()
    {
        HarnessPrefabsPluginLog();
        // A centred shape of size 1.8 should finish on its first Step with a sprite.
        using (IconSnapshot centred = Snapshot(Stage(0, 0, 1.8f)))
            Assert.True(centred.Step(out Sprite sprite) && sprite != null);
        GameObject stage = Stage(0.5f, 0.3f, 0.4f);
        using IconSnapshot offCentre = Snapshot(stage);
        // The small off-centre shape needs another step, so the first Step returns false.
        Assert.False(offCentre.Step(out _));
        // Shrinking the bounds changes the second render. The kept sprite still has its content at
        // xMin above 64, on the right like the first off-centre frame, so the refinement was
        // rejected.
        stage.GetComponent<MeshFilter>().sharedMesh!.bounds = new Bounds(default, new Vector3(0.1f, 0.1f, 1));
        Assert.True(offCentre.Step(out Sprite kept));
        Assert.True(IconSnapshot.Measure(kept.texture.GetPixels32()).Bounds.xMin > 64);
    }

    [Fact]
    public void AcceptsOnlyAFittingBoxOfTheExpectedSize()
    {
        IconSnapshot.Footprint first = IconSnapshot.Measure(Box(10, 10, 40, 40));
        // A 40-pixel box at offset 10 asks for correction.
        Assert.True(first.NeedsCorrection);
        // 8 + 112 + 8 = 128, so this box fills the frame with equal margins.
        Assert.True(first.Accepts(IconSnapshot.Measure(Box(8, 8, 112, 112))));
        // The width fits but a height of 68 is refused.
        Assert.False(first.Accepts(IconSnapshot.Measure(Box(8, 30, 112, 68))));
        // The right size placed against the corner is refused.
        Assert.False(first.Accepts(IconSnapshot.Measure(Box(0, 0, 112, 112))));
        // The same box at alpha 50 does not ask for correction, unlike the opaque one at 57.
        Assert.False(IconSnapshot.Measure(Box(10, 10, 40, 40, 50)).NeedsCorrection);
    }

    [Fact]
    public void ReadRefusesBadFilesAndWriteReplacesOnlyInvalidOnes()
    {
        HarnessPrefabsPluginLog();
        string folder = Directory.CreateTempSubdirectory("png").FullName, path = Path.Combine(folder, "icon.png");
        byte[] valid = Png(128, Box(20, 20, 88, 88));
        Assert.Null(PrefabIconPng.Read(path));
        // Bad inputs are a truncated header, 131073 zero bytes, a missing first byte, a 64-pixel
        // image and a fully transparent 128-pixel image.
        foreach (byte[] bad in new[] { valid[..32], new byte[131073], valid[1..], Png(64, new Color32[64 * 64]), Png(128, new Color32[128 * 128]) })
        {
            File.WriteAllBytes(path, bad);
            Assert.Null(PrefabIconPng.Read(path));
        }
        File.WriteAllBytes(path, valid);
        Assert.NotNull(PrefabIconPng.Read(path));
        Texture2D other = new(128, 128, TextureFormat.RGBA32, false);
        other.SetPixels32(Box(0, 0, 5, 5));
        // The file already holds a valid icon, so Write leaves its bytes unchanged.
        PrefabIconPng.Write(path, other);
        Assert.Equal(valid, File.ReadAllBytes(path));
        // Once the file is truncated it is invalid, and Write replaces it with the new encoding.
        File.WriteAllBytes(path, valid[..40]);
        PrefabIconPng.Write(path, other);
        Assert.Equal(other.EncodeToPNG(), File.ReadAllBytes(path));
        // No other file remains in the folder after the writes.
        Assert.Equal(new[] { path }, Directory.GetFiles(folder));
    }

    [Fact]
    public void KeyFollowsRenderInputsButNotRootPlacement()
    {
        GameObject root = new("root"), child = Stage(0, 0, 1);
        child.transform.parent = root.transform;
        Material material = child.GetComponent<MeshRenderer>().sharedMaterials[0]!;
        material.SetColor("_Color", new Color(1, 0, 0, 1));
        string key = RenderIconCache.Key(root, "id", "Hammer");
        // Moving the root must not change the key.
        root.transform.localPosition = new Vector3(5, 5, 5);
        Assert.Equal(key, RenderIconCache.Key(root, "id", "Hammer"));
        // The optional fourth argument feeds into the key.
        Assert.NotEqual(key, RenderIconCache.Key(root, "id", "Hammer", "owner"));
        foreach (Action change in new Action[]
        {
            () => material.SetColor("_Color", new Color(0, 1, 0, 1)),
            () => child.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "other" },
            () => child.SetActive(false),
        })
        {
            change();
            // The old key is read before the assignment. Each change is therefore compared with
            // the key after the previous change, and the changes add up.
            Assert.NotEqual(key, key = RenderIconCache.Key(root, "id", "Hammer"));
        }
    }

    [Fact]
    public void TouchRenewsOnlyOldDatesAndSweepDeletesOnlyExpiredCacheFiles()
    {
        string save = JobTests.FreshSave(), folder = Path.Combine(save, "HarnessPrefabs", "CachedIcons", "r6");
        Directory.CreateDirectory(folder);
        // Each file is made empty, with its write time set the given number of days in the past.
        string Aged(string name, double days)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-days));
            return path;
        }
        string hex = new('A', 64), tmp = new('b', 32);
        string oldIcon = Aged(hex + ".png", 91), newIcon = Aged(hex.Replace('A', 'C') + ".png", 89);
        // notes.png does not follow the hash name pattern, so at 100 days old it must survive.
        string oldTmp = Aged(tmp + ".tmp", 2), newTmp = Aged(tmp.Replace('b', 'c') + ".tmp", 0.5), other = Aged("notes.png", 100);
        // The temp file is only 12 hours old, so Touch keeps its date.
        RenderIconCache.Touch(newTmp);
        Assert.True(File.GetLastWriteTimeUtc(newTmp) < DateTime.UtcNow.AddHours(-11));
        // At 89 days old the icon gets a renewed date.
        RenderIconCache.Touch(newIcon);
        Assert.True(File.GetLastWriteTimeUtc(newIcon) > DateTime.UtcNow.AddMinutes(-1));
        // The deletions may finish after this call returns, so the loop polls for up to 100 × 50
        // ms.
        RenderIconCache.DirectoryPath();
        for (int wait = 0; wait < 100 && (File.Exists(oldIcon) || File.Exists(oldTmp)); wait++) Thread.Sleep(50);
        Assert.Equal(new[] { false, true, false, true, true }, new[] { oldIcon, newIcon, oldTmp, newTmp, other }.Select(File.Exists));
    }

    /// <summary>
    /// ??= sets the log only when none exists yet.
    /// </summary>
    private static void HarnessPrefabsPluginLog() => HarnessPrefabsPlugin.Log ??= new BepInEx.Logging.ManualLogSource("test");
}
