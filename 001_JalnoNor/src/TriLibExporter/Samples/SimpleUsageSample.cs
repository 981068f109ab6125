/*
 * Exports this object's hierarchy to an FBX file in the temporary cache folder, using default
 * AssetWriterOptions. The button stays disabled until the completion callback runs.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TriLibExporter.Samples
{
    public class SimpleUsageSample : MonoBehaviour
    {
        [SerializeField] private Button _exportButton;

        public void ExportToFBX()
        {
            // Disabling the button prevents a second export from starting while one is still
            // running.
            _exportButton.enabled = false;
            var exportPath = Application.temporaryCachePath + "/exported.fbx";
            var options = ScriptableObject.CreateInstance<AssetWriterOptions>();
            AssetWriter.ExportToFile(gameObject, exportPath, options, OnExportComplete);
        }

        private void OnExportComplete(AssetWriterContext context)
        {
            _exportButton.enabled = true;
            ProcessUtil.RevealFile(context.FilePath);
        }
    }
}
