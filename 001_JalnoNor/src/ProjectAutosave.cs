using System;
using System.IO;
using UnityEngine;

/// <summary>
/// ===== The crash net: rolling autosaves into persistentDataPath/Autosave/ =====
///
/// Snapshots live in the app's own directory and never move with the project,
/// so a crash cannot take the recovery copies with it. Each snapshot is written
/// through ProjectManager.SaveProjectToFile into one of a small ring of slots.
/// </summary>
public class ProjectAutosave : MonoBehaviour
{
    [Header("References")]
    public ProjectManager projectManager;

    /// <summary>One folder under persistentDataPath. Never the project's own
    /// folder, and never a saved location the artist chose.</summary>
    public const string FolderName = "Autosave";

    /// <summary>How many snapshots are kept on disk. TWO is the whole point:
    /// whatever damages the NEWEST one leaves the OLDER one intact.</summary>
    public const int SlotCount = 2;

    /// <summary>The slot the NEXT snapshot writes into. </summary>
    public int nextSlot;

    /// <summary>When the last snapshot was attempted (unscaled time, so a paused or
    /// time-scaled app still snapshots on schedule).</summary>
    public float lastSnapshotAt;

    /// <summary>True while a snapshot is being written.</summary>
    public bool snapshotting;

    /// <summary>The autosave session toggle. Defaults ON.</summary>
    public bool autosaveEnabled = true;

    /// <summary>How often to snapshot, in MINUTES. Zero or less turns the
    /// interval timer off.</summary>
    public float intervalMinutes = 5f;

    public static string AutosaveFolder()
    {
        return Path.Combine(Application.persistentDataPath, FolderName);
    }

    public static string SlotPath(int slot)
    {
        // Slots are named by number, so with SlotCount 2 the files are autosave0.mpaintz and
        // autosave1.mpaintz, reused in turn.
        return Path.Combine(AutosaveFolder(), "autosave" + slot + ".mpaintz");
    }

    void Start()
    {
        // Starting the clock at launch means the first snapshot waits a full interval, 300 seconds
        // at the default 5 minutes.
        lastSnapshotAt = Time.unscaledTime;
    }

    void Update()
    {
        if (!autosaveEnabled) return;
        if (intervalMinutes <= 0f) return;
        // Minutes are turned into seconds here: 5 minutes means a snapshot once 300 unscaled
        // seconds have passed.
        if (Time.unscaledTime - lastSnapshotAt < intervalMinutes * 60f) return;

        // Reset BEFORE snapshotting, so a snapshot that fails (or finds nothing to
        // save) does not retry EVERY FRAME - it waits a full interval either way.
        lastSnapshotAt = Time.unscaledTime;
        TakeSnapshot();
    }

    /// <summary>Writes one snapshot into the next slot. Called by the interval
    /// timer.
    ///
    /// Skipped when there is nothing worth saving, and when the previous snapshot
    /// is STILL RUNNING, so overlapping writes of the same project cannot pile up.</summary>
    public bool TakeSnapshot()
    {
        if (snapshotting) return false;
        if (projectManager == null) return false;
        if (!HasSomethingWorthSaving()) return false;

        snapshotting = true;
        try
        {
            Directory.CreateDirectory(AutosaveFolder());
            string path = SlotPath(nextSlot);

            // The slot is overwritten in place, so the other slot keeps the earlier snapshot while
            // this one is written.
            bool successful = projectManager.SaveProjectToFile(path);
            if (successful)
            {
                // The slot only advances on success, so a failed write is retried into the same
                // slot and never overwrites the older good one; 0 becomes 1, then 1 wraps to 0.
                nextSlot = (nextSlot + 1) % SlotCount;
                // The stamp is written after the slot advances and only on success, so a stamp
                // never describes a failed snapshot.
                WriteStamp(path);
            }
            return successful;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ProjectAutosave] Snapshot failed: " + e.Message);
            return false;
        }
        finally
        {
            // Cleared in finally so a thrown save cannot leave the flag stuck and block every
            // later snapshot.
            snapshotting = false;
        }
    }

    /// <summary>Whether a project with a file path is currently open - the
    /// single "is there anything worth saving" test.</summary>
    public bool HasSomethingWorthSaving()
    {
        if (projectManager == null) return false;

        // An unsaved project with no file path is never autosaved by this test.
        if (string.IsNullOrEmpty(projectManager.currentProjectFilePath))
            return false;

        return true;
    }

    /// <summary>Records which project and when each slot holds. Best-effort:
    /// the stamp file is never needed for recovery.</summary>
    void WriteStamp(string slotPath)
    {
        try
        {
            string[] lines = new string[]
            {
                "project=" + (projectManager.currentProjectName ?? ""),
                "path=" + (projectManager.currentProjectFilePath ?? ""),
                "written=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            // The stamp sits next to its slot as "<slot file>.txt" and is replaced on each
            // successful write to that slot.
            File.WriteAllLines(slotPath + ".txt", lines);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ProjectAutosave] Could not write the snapshot stamp: " + e.Message);
        }
    }
}
