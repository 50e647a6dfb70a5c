/*
 * Turns building-piece prefabs into cache file paths, reads those files back as sprites only after
 * checking their size, header and pixels, and writes freshly rendered textures without overwriting
 * a valid copy already there. RenderIconCache builds each file name from a SHA-256 over everything
 * that shapes the render, so any change gives a new name rather than a stale hit. A successful
 * read refreshes the file's date through Touch. The first DirectoryPath call for a root starts a
 * background sweep that deletes icons left unread for 90 days and temporary files older than a
 * day.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace HarnessPrefabs;

/// <summary>Raw-byte cache transport; Sprite only if the PNG header and decoded size match and at least one pixel is visible.</summary>
internal static class PrefabIconPng
{
    private const int Size = 128;
    /// <summary>
    /// Bound to the ImageConversion.LoadImage(Texture2D, byte[]) overload; calling it fills the
    /// texture from the bytes and reports whether decoding succeeded.
    /// </summary>
    private static readonly Func<Texture2D, byte[], bool> Decode = ImageConversion.LoadImage;

    /// <summary>
    /// The owner GUID is part of the key, so the same prefab gets a separate file for each owning
    /// plugin; with no owner an empty string is hashed in its place.
    /// </summary>
    internal static string PathFor(BepInPlugin? owner, GameObject prefab, string id, string framing) =>
        Path.Combine(RenderIconCache.DirectoryPath(), RenderIconCache.Key(prefab, id, framing, owner?.GUID ?? "") + ".png");

    /// <summary>
    /// Returns null on any failure so the caller can render instead; the caller owns the returned
    /// sprite and its texture.
    /// </summary>
    internal static Sprite? Read(string path)
    {
        Texture2D? texture = null;
        try
        {
            if (!File.Exists(path)) return null;
            byte[] bytes;
            // ReadWrite and Delete sharing let the open succeed while another handle is writing,
            // replacing or deleting the same file.
            using (FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (BinaryReader reader = new(stream))
            {
                // Files shorter than 33 or longer than 131072 bytes are refused before their
                // contents are read into memory.
                if (stream.Length < 33 || stream.Length > 131072) return null;
                bytes = reader.ReadBytes((int)stream.Length);
            }
            // Besides the fixed leading bytes, bytes 16–19 and 20–23 must each read 0,0,0,Size, so
            // only a 128 by 128 image reaches the decoder.
            if (bytes.Length < 33 || bytes[0] != 137 || bytes[1] != 80 || bytes[2] != 78 || bytes[3] != 71 ||
                bytes[12] != 73 || bytes[13] != 72 || bytes[14] != 68 || bytes[15] != 82 || bytes[16] != 0 ||
                bytes[17] != 0 || bytes[18] != 0 || bytes[19] != Size || bytes[20] != 0 || bytes[21] != 0 ||
                bytes[22] != 0 || bytes[23] != Size) return null;
            // The 2x2 size is replaced by whatever the decoder loads, which is why width and
            // height are checked again after decoding.
            texture = new(2, 2, TextureFormat.RGBA32, false);
            // A fully transparent image is refused too, so a blank render never comes back as a
            // cached icon.
            if (!Decode(texture, bytes) || texture.width != Size || texture.height != Size ||
                !Array.Exists(texture.GetPixels32(), pixel => pixel.a > 0)) return null;
            Sprite sprite = Sprite.Create(texture, new(0, 0, Size, Size), new(0.5f, 0.5f));
            if (sprite != null)
            {
                // Clearing the local hands the texture over to the sprite, so the finally block
                // destroys it only on the paths that fail.
                texture = null;
                // Only a successful read refreshes the date, which keeps an icon that is in use
                // out of the 90-day sweep.
                RenderIconCache.Touch(path);
            }
            return sprite;
        }
        catch (Exception exception) { HarnessPrefabsPlugin.Log.LogDebug("Icon cache read: " + exception.Message); return null; }
        finally { if (texture != null) UnityEngine.Object.Destroy(texture); }
    }

    /// <summary>
    /// Encodes the texture to PNG under a temporary name, then publishes it; a valid file already
    /// at the target is kept, and any error is logged and swallowed.
    /// </summary>
    internal static void Write(string path, Texture2D texture)
    {
        string directory = Path.GetDirectoryName(path)!;
        // The random 32-hex name keeps parallel writers apart; the finally block deletes it unless
        // a move or replace has already consumed it, and the sweep removes any that survive.
        string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            Directory.CreateDirectory(directory);
            byte[]? bytes = ImageConversion.EncodeToPNG(texture);
            if (bytes == null || bytes.Length == 0) return;
            File.WriteAllBytes(temporary, bytes);
            // Replace alone cannot arbitrate same-name copies from two Harness processes.
            if (!File.Exists(path))
            {
                // If another process creates the target between the check and the move, the
                // IOException is ignored and that copy stays.
                try { File.Move(temporary, path); }
                catch (IOException) when (File.Exists(path)) { }
                return;
            }
            FileStream gate;
            try
            {
                // The .lock file, opened with no sharing and deleted on close, acts as a
                // cross-process gate; if another writer holds it, this write is dropped rather
                // than waited for.
                gate = new(Path.ChangeExtension(path, ".lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException) { return; }
            using (gate)
            {
                // Under the gate, a target that still reads as valid is left alone and only the
                // probe sprite is destroyed; an unreadable or invalid target is replaced.
                Sprite? current = Read(path);
                if (current != null) { UnityEngine.Object.Destroy(current.texture); UnityEngine.Object.Destroy(current); }
                else File.Replace(temporary, path, null);
            }
        }
        catch (Exception exception) { HarnessPrefabsPlugin.Log.LogDebug("Icon cache write: " + exception.Message); }
        finally { try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }
}

/// <summary>Local icon cache. 64-hex names survive 90 days unread; 32-hex write leftovers survive one day.</summary>
internal static class RenderIconCache
{
    /// <summary>
    /// Current icons live in this subfolder; the sweep also visits the r4 and r5 subfolders with a
    /// different name pattern.
    /// </summary>
    private const string Era = "r6";
    /// <summary>
    /// _plugins holds the plugin list text, built once per process; _lastRoot is the root whose
    /// sweep has already been started.
    /// </summary>
    private static string? _plugins, _lastRoot;

    /// <summary>
    /// Returns 64 uppercase hex characters, the SHA-256 of a binary record of every input that
    /// changes the rendered icon; BinaryWriter length-prefixes strings, so adjacent fields cannot
    /// run together.
    /// </summary>
    internal static string Key(GameObject prefab, string id, string framing, string owner = "")
    {
        using MemoryStream buffer = new();
        using BinaryWriter data = new(buffer);
        data.Write(Version.GetVersionString());
        data.Write((int)QualitySettings.activeColorSpace);
        data.Write(id);
        data.Write(framing);
        data.Write(owner);
        // When the owning plugin is loaded, only its version and module version id are hashed, so
        // updating that plugin renames its icons; otherwise the whole plugin list is hashed, and
        // changing any plugin renames every unowned icon.
        if (owner.Length != 0 && Chainloader.PluginInfos.TryGetValue(owner, out PluginInfo? source) && source.Instance != null)
        {
            data.Write(source.Metadata.Version.ToString());
            data.Write(source.Instance.GetType().Module.ModuleVersionId.ToByteArray());
        }
        else
        {
            // Sorted ordinally by GUID so the text, and with it the key, does not depend on load
            // order; a plugin without an instance contributes "?" for its module id.
            _plugins ??= string.Join("\n", Chainloader.PluginInfos
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + ":" + p.Value.Metadata.Version + ":" + (p.Value.Instance == null ? "?" : p.Value.Instance.GetType().Module.ModuleVersionId.ToString("N"))));
            data.Write(_plugins);
        }
        void Vector(Vector3 value) { data.Write(value.x); data.Write(value.y); data.Write(value.z); }
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // Only mesh and skinned mesh renderers are hashed; other renderer kinds never affect
            // the key.
            if (renderer is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            data.Write(renderer.name);
            data.Write(renderer.enabled);
            // Validate the exact ancestor chain feeding the cached draw matrices. Stop at the root.
            for (Transform node = renderer.transform; node != null; node = node.parent)
            {
                data.Write(node.gameObject.activeSelf);
                Vector(node.localScale);
                // At the root only the active flag and scale are hashed, so moving or turning the
                // root keeps the key. Example: a renderer two levels below the root writes three
                // flags and scales but two positions and rotations.
                if (node == prefab.transform) break;
                Vector(node.localPosition);
                Quaternion rotation = node.localRotation;
                data.Write(rotation.x); data.Write(rotation.y); data.Write(rotation.z); data.Write(rotation.w);
            }
            // A missing mesh is written as false, so a renderer without one still hashes
            // differently from one with a mesh.
            Mesh? mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
            data.Write(mesh != null);
            if (mesh != null)
            {
                data.Write(mesh.name);
                data.Write(mesh.vertexCount);
                data.Write(mesh.subMeshCount);
                Vector(mesh.bounds.center);
                Vector(mesh.bounds.size);
            }
            foreach (Material? material in renderer.sharedMaterials)
            {
                // Empty material slots write false, keeping slot positions part of the key.
                data.Write(material != null);
                if (material == null) continue;
                data.Write(material.name);
                data.Write(material.shader == null ? "" : material.shader.name);
                // Colour and main texture are hashed only where the shader exposes those
                // properties.
                if (material.HasProperty("_Color"))
                {
                    Color color = material.GetColor("_Color");
                    data.Write(color.r); data.Write(color.g); data.Write(color.b); data.Write(color.a);
                }
                Texture? texture = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
                if (texture != null) { data.Write(texture.name); data.Write(texture.width); data.Write(texture.height); }
            }
        }
        using SHA256 sha = SHA256.Create();
        // Hashing reads from the current position, which sits at the end after writing, so the
        // buffer is rewound first.
        buffer.Position = 0;
        // 32 hash bytes give 64 hex characters, the name shape the sweep keeps for 90 days.
        return BitConverter.ToString(sha.ComputeHash(buffer)).Replace("-", "");
    }

    /// <summary>
    /// Sets the write time to now only when it is more than a day old, so each file is rewritten at
    /// most daily; reparse points are skipped and errors are ignored.
    /// </summary>
    internal static void Touch(string path)
    {
        try
        {
            DateTime now = DateTime.UtcNow, stamp = File.GetLastWriteTimeUtc(path);
            if (stamp < now.AddDays(-1) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) File.SetLastWriteTimeUtc(path, now);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Throws IOException when the game reports no local save folder.
    /// </summary>
    internal static string DirectoryPath()
    {
        string local = Utils.GetSaveDataPath(FileHelpers.FileSource.Local);
        if (string.IsNullOrWhiteSpace(local))
            throw new IOException("Local save directory unavailable");
        string root = Path.Combine(local, "HarnessPrefabs");
        // A sweep starts only when a root is first seen or changes, so repeated calls add no
        // background work.
        if (_lastRoot != root)
        {
            _lastRoot = root;
            // Runs off the calling thread; the catch blocks in Prune keep its failures from
            // surfacing.
            Task.Run(() =>
            {
                // Best-effort stale-cache collection. Never crash, never recursive.
                Prune(root, @"\A[0-9a-fA-F]{64}\.png\z", "CachedIcons", Era);
                Prune(root, @"\A[\w.-]+-[0-9]+(?:\.[0-9]+){1,3}-Hammer(?:-[A-F0-9]{16})?\.png\z", "CachedIcons", "r4");
                Prune(root, @"\A[\w.-]+-[0-9]+(?:\.[0-9]+){1,3}-Hammer(?:-[A-F0-9]{16})?\.png\z", "CachedIcons", "r5");
            });
        }
        // The folder is not created here; Write creates it before writing.
        return Path.Combine(root, "CachedIcons", Era);
    }

    /// <summary>
    /// Parts are appended to root one at a time and each step is checked, so no link on the path is
    /// followed; a missing folder makes GetAttributes throw, which ends the sweep quietly.
    /// </summary>
    private static void Prune(string root, string pattern, params string[] parts)
    {
        try
        {
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return;
            string directory = root;
            foreach (string part in parts)
            {
                directory = Path.Combine(directory, part);
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return;
            }
            DateTime now = DateTime.UtcNow;
            foreach (string file in Directory.EnumerateFiles(directory))
                try
                {
                    string name = Path.GetFileName(file);
                    // Write leftovers expire after a day; matching icons after 90.
                    bool leftover = System.Text.RegularExpressions.Regex.IsMatch(name, @"\A[0-9a-fA-F]{32}\.tmp\z");
                    if (!leftover && !System.Text.RegularExpressions.Regex.IsMatch(name, pattern)) continue;
                    // Reparse points are never deleted, whatever their age.
                    if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0
                        && File.GetLastWriteTimeUtc(file) < now.AddDays(leftover ? -1 : -90)) File.Delete(file);
                }
                catch (Exception) { }
        }
        catch (Exception) { }
    }
}
