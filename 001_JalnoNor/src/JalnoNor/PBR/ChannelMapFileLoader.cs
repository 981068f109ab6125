using System;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Loads one image file as a new layer of one channel of the selected submesh: the
    /// "Load map..." button of a channel row.
    /// </summary>
    public class ChannelMapFileLoader : MonoBehaviour
    {
        [Tooltip("Owns the per-channel layer stacks.")]
        public ChannelLayerManager channelLayers;
        [Tooltip("Which submesh the map goes onto.")]
        public SubmeshSelectionController submeshSelection;

        /// <summary>Raised with the channel after a file went onto it.</summary>
        public event Action<PaintChannel> OnChannelFileLoaded;

        /// <summary>Asks for an image and loads it into <paramref name="ch"/>; false when cancelled or failed.</summary>
        public bool ChooseAndLoad(PaintChannel ch)
        {
            var items = NativeDialogs.OpenFilePanel("Load " + ch + " Map", ImageDialogFolder.Start(), ImageFileExtensions.Filters(), false);
            if (items == null || items.Count == 0 || !items[0].HasData) return false;
            return LoadFile(items[0].Name, ch, false, false);
        }

        /// <summary>
        /// Loads <paramref name="path"/> as a layer named after the file on channel <paramref name="ch"/>
        /// of the selected submesh (its base layer when the channel has none yet); <paramref name="invert"/>
        /// turns gloss into roughness and <paramref name="flipGreen"/> a DirectX normal into OpenGL.
        /// </summary>
        public bool LoadFile(string path, PaintChannel ch, bool invert, bool flipGreen)
        {
            if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>();
            if (submeshSelection == null) submeshSelection = FindObjectOfType<SubmeshSelectionController>();
            if (channelLayers == null) { Debug.LogWarning("[ChannelMapFileLoader] no channel layer manager."); return false; }
            int positional = submeshSelection != null ? Mathf.Max(0, submeshSelection.SelectedIndex) : 0;
            bool linear = ch != PaintChannel.Albedo;
            Texture2D tex = ImageFileLoader.Load(path, linear, false);
            if (tex == null) { ImageLoadAlert.Failure(path); return false; }
            if (flipGreen)
            {
                Texture2D flipped = ChannelPacker.FlipGreen(tex);
                Destroy(tex);
                tex = flipped;
            }
            if (invert)
            {
                Color32[] px = tex.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32((byte)(255 - px[i].r), (byte)(255 - px[i].g), (byte)(255 - px[i].b), px[i].a);
                tex.SetPixels32(px);
                tex.Apply(false);
            }
            string name = MegascansSuffixMap.FileNameOf(path);
            int layer;
            // A channel with nothing in it yet has no manager to stack onto: the image becomes its base layer.
            if (!channelLayers.HasStack(positional, ch) && channelLayers.paintEngine.EnsureChannelManager(channelLayers.AlbedoManagerFor(positional), ch, tex) != null)
            {
                layer = 0;
                channelLayers.RenameLayer(positional, ch, layer, name);
            }
            else layer = channelLayers.AddImageLayerUndoable(positional, ch, name, tex);
            Destroy(tex);
            if (layer < 0) { Debug.LogWarning("[ChannelMapFileLoader] " + ch + " of submesh " + positional + " took no layer."); return false; }
            Debug.Log("[ChannelMapFileLoader] " + path + " -> submesh " + positional + " " + ch + " layer " + layer);
            OnChannelFileLoaded?.Invoke(ch);
            return true;
        }
    }
}
