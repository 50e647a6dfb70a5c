/*
 * Passes hover offset, name, text, interaction and item use from a child object through to the
 * Fermenter found among its parents, searching for it again on every call. When no Fermenter is
 * found, the hover calls return 0 or an empty string and both interaction calls return false.
 */
using UnityEngine;

namespace HarnessPrefabs;

internal sealed class HarnessPrefabsFermenterHoverProxy : MonoBehaviour, Hoverable, Interactable
{
    public float GetHoverOffset()
    {
        Fermenter fermenter = GetComponentInParent<Fermenter>();
        return fermenter ? fermenter.GetHoverOffset() : 0f;
    }

    public string GetHoverName()
    {
        Fermenter fermenter = GetComponentInParent<Fermenter>();
        return fermenter ? fermenter.GetHoverName() : "";
    }

    public string GetHoverText()
    {
        Fermenter fermenter = GetComponentInParent<Fermenter>();
        return fermenter ? fermenter.GetHoverText() : "";
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Fermenter fermenter = GetComponentInParent<Fermenter>();
        // The && stops here when no Fermenter is found, so the missing one is never called.
        return fermenter && fermenter.Interact(user, hold, alt);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Fermenter fermenter = GetComponentInParent<Fermenter>();
        return fermenter && fermenter.UseItem(user, item);
    }
}
