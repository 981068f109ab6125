using System;
using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>The chosen export target, kept in the preferences, with a change event for the panels.</summary>
    public class ExportTargetSettings : MonoBehaviour
    {
        const string Key = "smp.ExportTarget";

        /// <summary>Raised when the target changes, with the new target.</summary>
        public event Action<ExportTarget> OnTargetChanged;

        public ExportTarget GetTarget()
        {
            return ExportTargetCatalog.Parse(PlayerPrefs.GetString(Key, ExportTargetCatalog.Key(ExportTargetCatalog.Default)));
        }

        /// <summary>Picks the target at a menu position (see <see cref="ExportTargetCatalog.FromIndex"/>).</summary>
        public void SetTargetIndex(int index)
        {
            ExportTarget target = ExportTargetCatalog.FromIndex(index);
            if (target == GetTarget()) return;
            PlayerPrefs.SetString(Key, ExportTargetCatalog.Key(target));
            PlayerPrefs.Save();
            OnTargetChanged?.Invoke(target);
        }
    }
}
