// Stand-in for Valheim's game classes, not the game: the members HarnessPrefabs and its example host call.
// The Fermenter answers from its own fields; the save folder comes from the VALHEIM_SAVE_DIR environment variable.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    float GetHoverOffset();
    string GetHoverName();
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Humanoid : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new(); }

public class Piece : MonoBehaviour { public Sprite m_icon; }

/// <summary>Holds one item at a time: UseItem puts it in, Interact takes it out.</summary>
public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fermenter";
    public float m_hoverOffset = 1f;
    public string m_content = "";

    public float GetHoverOffset() => m_hoverOffset;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_content.Length == 0 ? m_name + " (empty)" : m_name + " (" + m_content + ")";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_content.Length == 0) return false;
        m_content = "";
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_content.Length != 0) return false;
        m_content = item.m_shared.m_name;
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new();

    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public static class FileHelpers
{
    public enum FileSource { Local }
}

public static class Utils
{
    public static string GetSaveDataPath(FileHelpers.FileSource source) => Environment.GetEnvironmentVariable("VALHEIM_SAVE_DIR") ?? "";
}

public static class Version
{
    public static string GetVersionString() => "0.0.0-stand-in";
}
