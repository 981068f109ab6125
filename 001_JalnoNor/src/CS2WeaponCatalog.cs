/*
 * Holds the list of weapons, filled from a fixed table of category, file stem and display name
 * triples. Every lookup calls Initialize first, so callers need no setup order. Initialize fills
 * the list only while it is empty, so a list that already holds weapons is left as it is.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>The Counter-Strike 2 weapons the model download contains, grouped by category.</summary>
public class CS2WeaponCatalog : MonoBehaviour
{
    public List<CS2Weapon> weapons = new List<CS2Weapon>();

    /// <summary>
    /// The order within each triple is category, stem, name; the constructor call below reorders
    /// these to stem, name, category.
    /// </summary>
    private static readonly string[][] entries =
    {
        new[] { "Pistol", "weapon_glock", "Glock-18" }, new[] { "Pistol", "weapon_usp_silencer", "USP-S" },
        new[] { "Pistol", "weapon_hkp2000", "P2000" }, new[] { "Pistol", "weapon_p250", "P250" },
        new[] { "Pistol", "weapon_fiveseven", "Five-SeveN" }, new[] { "Pistol", "weapon_tec9", "Tec-9" },
        new[] { "Pistol", "weapon_cz75a", "CZ75-Auto" }, new[] { "Pistol", "weapon_elite", "Dual Berettas" },
        new[] { "Pistol", "weapon_deagle", "Desert Eagle" }, new[] { "Pistol", "weapon_revolver", "R8 Revolver" },
        new[] { "SMG", "weapon_mac10", "MAC-10" }, new[] { "SMG", "weapon_mp9", "MP9" },
        new[] { "SMG", "weapon_mp7", "MP7" }, new[] { "SMG", "weapon_mp5sd", "MP5-SD" },
        new[] { "SMG", "weapon_ump45", "UMP-45" }, new[] { "SMG", "weapon_p90", "P90" },
        new[] { "SMG", "weapon_bizon", "PP-Bizon" },
        new[] { "Rifle", "weapon_galilar", "Galil AR" }, new[] { "Rifle", "weapon_famas", "FAMAS" },
        new[] { "Rifle", "weapon_ak47", "AK-47" }, new[] { "Rifle", "weapon_m4a1", "M4A4" },
        new[] { "Rifle", "weapon_m4a1_silencer", "M4A1-S" }, new[] { "Rifle", "weapon_sg556", "SG 553" },
        new[] { "Rifle", "weapon_aug", "AUG" },
        new[] { "Sniper", "weapon_ssg08", "SSG 08" }, new[] { "Sniper", "weapon_awp", "AWP" },
        new[] { "Sniper", "weapon_g3sg1", "G3SG1" }, new[] { "Sniper", "weapon_scar20", "SCAR-20" },
        new[] { "Heavy", "weapon_nova", "Nova" }, new[] { "Heavy", "weapon_xm1014", "XM1014" },
        new[] { "Heavy", "weapon_sawedoff", "Sawed-Off" }, new[] { "Heavy", "weapon_mag7", "MAG-7" },
        new[] { "Heavy", "weapon_m249", "M249" }, new[] { "Heavy", "weapon_negev", "Negev" },
        new[] { "Knife", "weapon_knife", "Knife" },
    };

    /// <summary>Fills the list (once).</summary>
    public void Initialize()
    {
        // This empty check makes repeated calls harmless, but it also means a partly filled list
        // is never topped up from the table.
        if (weapons.Count > 0) return;
        foreach (string[] e in entries) weapons.Add(new CS2Weapon(e[1], e[2], e[0]));
    }

    /// <summary>Weapons whose name, category or file stem contains the query (case-insensitive); all for an empty query.</summary>
    public List<CS2Weapon> Search(string query)
    {
        Initialize();
        List<CS2Weapon> found = new List<CS2Weapon>();
        // A null query counts as empty. Trimming and lowering it once means " AK" matches "AK-47"
        // by name, and "rifle" matches every Rifle by category.
        string q = (query ?? "").Trim().ToLowerInvariant();
        foreach (CS2Weapon w in weapons)
        {
            if (q.Length == 0 || w.displayName.ToLowerInvariant().Contains(q) || w.category.ToLowerInvariant().Contains(q)
                || w.objStem.ToLowerInvariant().Contains(q))
                found.Add(w);
        }
        return found;
    }

    public CS2Weapon[] ToArray()
    {
        Initialize();
        // Returns a new array, so adding to or removing from it leaves the catalog's list
        // unchanged.
        return weapons.ToArray();
    }

    /// <summary>The weapon with this file stem (case-insensitive), or null.</summary>
    public CS2Weapon ByStem(string stem)
    {
        Initialize();
        foreach (CS2Weapon w in weapons)
            if (string.Equals(w.objStem, stem, System.StringComparison.OrdinalIgnoreCase)) return w;
        return null;
    }
}
