/*
 * Builds a face from four part groups (hair, eyes, nose and mouth), each with four variants, and
 * lets the user cycle through them and set a name and a skin colour. Each change is written into
 * the CustomAttributes entries (slots 0–3 hold part indices, 4 holds the name, 5 holds the
 * colour), and the text label is rebuilt from those entries. The face and the active nose are
 * tinted with the stored colour. Export leaves out inactive objects, so only the visible variants
 * are written.
 */
using UnityEngine;
using UnityEngine.UI;
namespace TriLibExporter.Samples
{
    public class FaceBuilderSample : MonoBehaviour
    {
        /// <summary>
        /// Placeholders 0–5 read attribute slots 0–5 in the same order as the part, name and colour
        /// constants.
        /// </summary>
        private const string CustomAttributesTextTemplate = "Custom Attributes:\nHair: {0}\r\nEyes: {1}\nNose: {2}\nMouth: {3}\nName: {4}\nSkin Color: {5}";
        private const int HairPart = 0;
        private const int EyesPart = 1;
        private const int NosePart = 2;
        private const int MouthPart = 3;
        private const int NameIndex = 4;
        private const int ColorIndex = 5;
        [SerializeField] private CustomAttributes _customAttributes;
        [SerializeField] private Text _customAttributesText;
        [SerializeField] private GameObject[] _eyes;
        [SerializeField] private GameObject[] _hairs;
        [SerializeField] private GameObject[] _mouthes;
        [SerializeField] private GameObject[] _noses;
        [SerializeField] private Renderer _characterFace;
        [SerializeField] private Button _exportButton;
        /// <summary>
        /// Current variant per group, indexed like _partGroups and attribute slots 0–3.
        /// </summary>
        private int[] _selectedParts = new int[4];
        private GameObject[][] _partGroups;

        public void NextPart(int partIndex)
        {
            ChangePart(partIndex, 1);
        }

        public void PreviousPart(int partIndex)
        {
            ChangePart(partIndex, -1);
        }

        public void SetCharacterName(string value)
        {
            // Assumes the serialized attribute list has at least six entries, with slot 4 used for
            // the name.
            _customAttributes.Attributes[NameIndex].StringValue = value;
            UpdateCustomAttributesText();
        }

        public void SetSkinColor(string hex)
        {
            // An unparsable hex string keeps the previous colour, but the tint and label are still
            // refreshed.
            if (ColorUtility.TryParseHtmlString(hex, out var color))
            {
                _customAttributes.Attributes[ColorIndex].VectorValue = (Vector4)color;
            }

            UpdateCharacterColor();
            UpdateCustomAttributesText();
        }

        private void ActivatePart(int partIndex)
        {
            var partGroup = _partGroups[partIndex];
            var selectedPart = _selectedParts[partIndex];
            // Assumes every group holds exactly four variants: all of them are hidden, then the
            // chosen one is shown.
            for (var j = 0; j < 4; j++)
            {
                partGroup[j].SetActive(false);
            }

            partGroup[selectedPart].SetActive(true);
            _customAttributes.Attributes[partIndex].IntegerValue = selectedPart;
            // The colour is reapplied here because the newly shown nose variant has not been
            // tinted yet.
            UpdateCharacterColor();
            UpdateCustomAttributesText();
        }

        private void ChangePart(int partIndex, int direction)
        {
            _selectedParts[partIndex] += direction;
            // Mathf.Repeat wraps the index into 0–3: stepping forward from 3 gives 4, which wraps
            // to 0, and stepping back from 0 gives -1, which wraps to 3.
            _selectedParts[partIndex] = (int)Mathf.Repeat(_selectedParts[partIndex], 4);
            ActivatePart(partIndex);
        }

        private void Start()
        {
            // Order must match the HairPart to MouthPart constants.
            _partGroups = new[] { _hairs, _eyes, _noses, _mouthes };
            ActivatePart(HairPart);
            ActivatePart(EyesPart);
            ActivatePart(NosePart);
            ActivatePart(MouthPart);
            SetSkinColor("#C78D75");
            SetCharacterName("Test Character");
        }

        private void UpdateCustomAttributesText()
        {
            _customAttributesText.text = string.Format(CustomAttributesTextTemplate,
                _customAttributes.Attributes[0].IntegerValue,
                _customAttributes.Attributes[1].IntegerValue,
                _customAttributes.Attributes[2].IntegerValue,
                _customAttributes.Attributes[3].IntegerValue,
                _customAttributes.Attributes[4].StringValue,
                _customAttributes.Attributes[5].VectorValue
            );
        }

        private void UpdateCharacterColor()
        {
            Color color = (Vector4)_customAttributes.Attributes[ColorIndex].VectorValue;
            _characterFace.material.color = color;
            // Only the currently active nose is tinted, which is why ActivatePart reapplies the
            // colour.
            _partGroups[NosePart][_selectedParts[NosePart]].GetComponentInChildren<Renderer>().material.color = color;
        }

        public void ExportToFBX()
        {
            _exportButton.enabled = false;
            var exportPath = Application.temporaryCachePath + "/exported.fbx";
            var options = ScriptableObject.CreateInstance<AssetWriterOptions>();
            // Hidden part variants are excluded from the exported file.
            options.ExportInactiveGameObjects = false;
            AssetWriter.ExportToFile(gameObject, exportPath, options, OnExportComplete);
        }

        private void OnExportComplete(AssetWriterContext context)
        {
            _exportButton.enabled = true;
            ProcessUtil.RevealFile(context.FilePath);
        }
    }
}
