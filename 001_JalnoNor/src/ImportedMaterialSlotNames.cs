using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sits on an imported model's root and keeps the material name each renderer slot had when the
/// file was read, so later passes that rename or replace materials can still find the authored
/// names.
/// </summary>
public class ImportedMaterialSlotNames : MonoBehaviour
{
    private readonly Dictionary<Renderer, string[]> names = new Dictionary<Renderer, string[]>();

    /// <summary>Records the slot names of every renderer under root on a component added to root.</summary>
    public static ImportedMaterialSlotNames Record(GameObject root)
    {
        if (root == null) return null;
        var slots = root.GetComponent<ImportedMaterialSlotNames>();
        if (slots == null) slots = root.AddComponent<ImportedMaterialSlotNames>();
        slots.names.Clear();
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            var slotNames = new string[materials != null ? materials.Length : 0];
            for (int i = 0; i < slotNames.Length; i++)
                slotNames[i] = materials[i] != null ? materials[i].name.Replace(" (Instance)", "") : null;
            slots.names[renderer] = slotNames;
        }
        return slots;
    }

    /// <summary>The authored material name of a renderer's slot, or null when none was recorded.</summary>
    public string NameForSlot(Renderer renderer, int slot)
    {
        string[] slotNames;
        if (renderer == null || !names.TryGetValue(renderer, out slotNames)) return null;
        return slot >= 0 && slot < slotNames.Length ? slotNames[slot] : null;
    }
}
