using System;
using UnityEngine;

/// <summary>
/// Counts what the tries that came back have cost: the last one and today's total, kept in the
/// preferences so the figure survives a restart and starts again each day.
/// </summary>
public static class NanoBananaSpend
{
    private const string DayPref = "NanoBananaSpendDay";
    private const string TodayPref = "NanoBananaSpendToday";
    private const string TriesPref = "NanoBananaSpendTries";
    private const string LastPref = "NanoBananaSpendLast";

    private static string Today()
    {
        return DateTime.Now.ToString("yyyy-MM-dd");
    }

    /// <summary>Adds one returned picture at this model and size to today's figures.</summary>
    public static void Record(string model, string size)
    {
        float cost = Mathf.Max(0f, NanoBananaPricing.PerTry(model, size));
        if (PlayerPrefs.GetString(DayPref, "") != Today())
        {
            PlayerPrefs.SetString(DayPref, Today());
            PlayerPrefs.SetFloat(TodayPref, 0f);
            PlayerPrefs.SetInt(TriesPref, 0);
        }
        PlayerPrefs.SetFloat(TodayPref, PlayerPrefs.GetFloat(TodayPref, 0f) + cost);
        PlayerPrefs.SetInt(TriesPref, PlayerPrefs.GetInt(TriesPref, 0) + 1);
        PlayerPrefs.SetFloat(LastPref, cost);
        PlayerPrefs.Save();
    }

    /// <summary>The option bar's line, e.g. "Last try $0.039 - today $0.117 (3 tries)".</summary>
    public static string DescribeBar()
    {
        int tries = PlayerPrefs.GetString(DayPref, "") == Today() ? PlayerPrefs.GetInt(TriesPref, 0) : 0;
        if (tries == 0) return "No tries today";
        return "Last try " + NanoBananaPricing.Money(PlayerPrefs.GetFloat(LastPref, 0f)) + " - today "
            + NanoBananaPricing.Money(PlayerPrefs.GetFloat(TodayPref, 0f)) + " (" + tries + (tries == 1 ? " try)" : " tries)");
    }
}
