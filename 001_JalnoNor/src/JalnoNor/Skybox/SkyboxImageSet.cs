using System.Collections.Generic;
using System.IO;
using JalnoNor.AssetForge;
using TriLibCore.SFB;
using UnityEngine;

namespace JalnoNor.Skybox
{
    // Turns whole-image inputs into the six faces a skybox is: either a six-image set (one of the
    // files carrying a face suffix is enough, its siblings are found on disk), a 4x3 cross, or a
    // SINGLE equirectangular panorama (sliced here into cube faces by resampling the texture).
    public static class SkyboxImageSet
    {
        /// <summary>
        /// The panorama face size is clamped into this range after rounding a quarter of the
        /// panorama width to a power of two.
        /// </summary>
        public const int MinPanoFaceSize = 256;
        public const int MaxPanoFaceSize = 2048;

        // Dialog -> load -> cube-vs-set decision in one place. Returns null on cancel;
        // otherwise the six faces (validated), or null with a sentence in `error`.
        public static Texture2D[] LoadInteractive(string dialogTitle, out string error)
        {
            error = "";
            var filters = ImageFileExtensions.Filters("Skybox Images");
            var startFolder = ImageDialogFolder.Start();
            IList<ItemWithStream> items = NativeDialogs.OpenFilePanel(
                string.IsNullOrEmpty(dialogTitle) ? "Choose a Skybox" : dialogTitle,
                startFolder == null ? "" : startFolder, filters, true);
            // A null list or an empty one both count as a cancel, so no error text is set.
            if (items == null || items.Count == 0) return null; // cancelled
            var picked = new List<string>();
            for (int i = 0; i < items.Count; i++)
                if (items[i] != null && items[i].HasData && !string.IsNullOrEmpty(items[i].Name))
                    picked.Add(items[i].Name);
            // Every entry lacked data or a name; this is also treated as a cancel rather than an
            // error.
            if (picked.Count == 0) return null;
            return LoadFromPaths(picked, out error);
        }

        // One suffixed image -> sibling set (or single pano); six -> a hand-picked set.
        public static Texture2D[] LoadFromPaths(List<string> paths, out string error)
        {
            error = "";
            if (paths == null || paths.Count == 0)
            {
                error = "No skybox images were chosen.";
                return null;
            }
            // A single file is a face of a set only when it carries a face suffix; otherwise it is
            // tried as a cross or a panorama.
            if (paths.Count == 1)
            {
                TargetEngine engine;
                int face;
                if (TryMatchSuffix(paths[0], out engine, out face))
                    return LoadSiblingSet(paths[0], engine, face, out error);
                return LoadSingleImage(paths[0], out error);
            }
            // Two to five files, or more than six, cannot form a skybox, so they are refused
            // before anything is loaded.
            if (paths.Count != 6)
            {
                error = "Pick either ONE skybox image (a panorama, a 4x3 cross, or any single face) or " +
                        "all SIX faces - " + paths.Count + " files were chosen.";
                return null;
            }
            return LoadExplicitSet(paths, out error);
        }

        // The user selected all six face files: map each to its slot by suffix itself.
        private static Texture2D[] LoadExplicitSet(List<string> paths, out string error)
        {
            error = "";
            var facePath = new string[6];
            for (int i = 0; i < paths.Count; i++)
            {
                TargetEngine engine;
                int face;
                if (!TryMatchSuffix(paths[i], out engine, out face))
                {
                    error = "JalnoNor could not tell which skybox face this is: " + Path.GetFileName(paths[i]) +
                            ". Face files need a face suffix (SkyboxUp/Dn/Ft/Bk/Lf/Rt or PY/NY/NZ/PZ/NX/PX).";
                    return null;
                }
                // A duplicate face means some other face slot stays empty, so the set is refused
                // instead of loading with a gap.
                if (facePath[face] != null)
                {
                    error = "Two of the chosen files claim the same skybox face (" +
                            Path.GetFileName(facePath[face]) + " and " + Path.GetFileName(paths[i]) + ").";
                    return null;
                }
                facePath[face] = paths[i];
            }
            return LoadSixFiles(facePath, out error);
        }

        // The user selected one face of a set: find the five siblings, same folder + naming.
        // Detection only works from a file that HAS a face suffix - a panorama or a cross has
        // none - so the sibling path never sees those layouts' images.
        private static Texture2D[] LoadSiblingSet(string path, TargetEngine engine, int faceIndex, out string error)
        {
            error = "";
            string folder = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            string[] suffixes = EngineExportPreset.CubeFaceSuffixes(engine);
            // The chosen face's suffix is cut from the end, so "Winter_SkyboxUp" leaves "Winter_"
            // as the prefix that all six siblings share.
            string baseName = stem.Substring(0, stem.Length - suffixes[faceIndex].Length); // "Winter_"
            string[] facePath = new string[6];
            var missing = new List<string>();
            for (int f = 0; f < 6; f++)
            {
                // The folder is listed again for every face, so one lookup costs a full directory
                // scan.
                facePath[f] = FindFaceFile(folder, baseName + suffixes[f]);
                if (facePath[f] == null) missing.Add(baseName + suffixes[f]);
            }
            // All six faces must be present; a partial set is reported and nothing is loaded.
            if (missing.Count > 0)
            {
                error = "This looks like one face of a six-image skybox, but " + missing.Count +
                        " sibling image(s) are missing next to it: " + string.Join(", ", missing.ToArray()) +
                        ". Nothing was applied.";
                return null;
            }
            return LoadSixFiles(facePath, out error);
        }

        // Extension-agnostic name match: the siblings are expected to share the chosen face's
        // extension, but a mixed folder is still a usable skybox.
        private static string FindFaceFile(string folder, string nameNoExt)
        {
            var files = ImageFileExtensions.FilesIn(folder ?? "");
            for (int i = 0; i < files.Count; i++)
                if (string.Equals(Path.GetFileNameWithoutExtension(files[i]), nameNoExt,
                        System.StringComparison.OrdinalIgnoreCase))
                    return files[i];
            return null;
        }

        // Engine+face from a trailing face suffix, or false. The longest matching suffix wins;
        // on a tie of equal length the Roblox suffix, checked first, is kept.
        public static bool TryMatchSuffix(string path, out TargetEngine engine, out int faceIndex)
        {
            // The out values are set even on failure; only the return value says whether they mean
            // anything.
            engine = TargetEngine.Roblox;
            faceIndex = -1;
            string stem = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrEmpty(stem)) return false;
            var engines = new[] { TargetEngine.Roblox, TargetEngine.Unity };
            int bestLen = 0;
            for (int e = 0; e < engines.Length; e++)
            {
                string[] suffixes = EngineExportPreset.CubeFaceSuffixes(engines[e]);
                for (int s = 0; s < suffixes.Length; s++)
                {
                    string suffix = suffixes[s];
                    // Only a strictly longer suffix can replace the current match, which is why on
                    // an equal length the earlier engine, Roblox, stays.
                    if (suffix.Length <= bestLen || stem.Length < suffix.Length) continue;
                    if (!stem.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase)) continue;
                    // A suffix of two letters or fewer (PY/NZ/NX/PZ/PX) must START a name part, or
                    // this would fire inside words - XP.png is not the +X face. The longer
                    // suffixes (SkyboxUp..) are specific enough inside a name.
                    if (suffix.Length <= 2 && stem.Length > suffix.Length &&
                        char.IsLetterOrDigit(stem[stem.Length - suffix.Length - 1])) continue;
                    engine = engines[e];
                    faceIndex = s;
                    bestLen = suffix.Length;
                }
            }
            return faceIndex >= 0;
        }

        private static Texture2D[] LoadSixFiles(string[] facePath, out string error)
        {
            error = "";
            var faces = new Texture2D[6];
            for (int f = 0; f < 6; f++)
            {
                faces[f] = LoadTexture(facePath[f]);
                if (faces[f] == null)
                {
                    // Faces loaded before the failing one are destroyed, so a failure leaves no
                    // textures behind.
                    DestroyAll(faces);
                    error = "JalnoNor could not read this image: " + Path.GetFileName(facePath[f]) +
                            ". Nothing was applied.";
                    return null;
                }
            }
            return faces;
        }

        private static Texture2D LoadTexture(string path)
        {
            try
            {
                Texture2D t = ImageFileLoader.Load(path);
                if (t == null)
                {
                    ImageLoadAlert.Failure(path);
                    return null;
                }
                // Clamp keeps the bilinear sampling at a face edge from blending in pixels from
                // the opposite edge.
                t.wrapMode = TextureWrapMode.Clamp;
                return t;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[SkyboxImageSet] Read failed: " + path + " - " + ex.Message);
                return null;
            }
        }

        // One file with no face suffix: a 4x3 cross or a 2:1 panorama. Anything else is not a
        // skybox and says so, naming the shapes that are.
        private static Texture2D[] LoadSingleImage(string path, out string error)
        {
            error = "";
            Texture2D tex = LoadTexture(path);
            if (tex == null)
            {
                error = "JalnoNor could not read this image: " + Path.GetFileName(path) + ".";
                return null;
            }
            // The cross check comes first; an image that fails it still goes through the panorama
            // ratio check.
            if (SkyboxCrossLayout.IsCrossAspect(tex.width, tex.height))
            {
                // Slice only when the cross's dead cells really look blank; otherwise say why
                // and name the layouts that can be used.
                string why;
                if (SkyboxCrossLayout.DeadCellsLookBlank(tex, out why))
                {
                    var faces = SkyboxCrossLayout.Slice(tex, out error);
                    // Once the faces are sliced out the source texture is not needed, and it is
                    // destroyed whether slicing succeeded or not.
                    Object.Destroy(tex);
                    return faces;
                }
                int w = tex.width, h = tex.height;
                Object.Destroy(tex);
                error = "This image is not a skybox: " + Path.GetFileName(path) + " is " + w + " x " + h +
                        ", which is the right shape for a 4x3 cross, but " + why + ". Expected a 4x3 " +
                        "horizontal cross (for example 4096 x 3072), a panorama about twice as wide as " +
                        "tall (ratio 1.60 to 2.40, for example 4096 x 2048), or face files with a face " +
                        "suffix (SkyboxUp/Dn/Ft/Bk/Lf/Rt or PY/NY/NZ/PZ/NX/PX).";
                return null;
            }
            return FinishEquirect(tex, path, out error);
        }

        private static Texture2D[] FinishEquirect(Texture2D pano, string path, out string error)
        {
            error = "";
            // A zero height gives ratio 0, which fails the range check instead of dividing by
            // zero.
            float aspect = pano.height > 0 ? (float)pano.width / pano.height : 0f;
            if (aspect < 1.6f || aspect > 2.4f)
            {
                int w = pano.width, h = pano.height;
                Object.Destroy(pano);
                error = "This image is not a skybox: " + Path.GetFileName(path) + " is " + w + " x " + h +
                        " (ratio " + aspect.ToString("0.00") + ":1). Expected a panorama about twice as " +
                        "wide as tall (ratio 1.60 to 2.40, for example 4096 x 2048), a 4x3 horizontal " +
                        "cross (for example 4096 x 3072), or face files with a face suffix " +
                        "(SkyboxUp/Dn/Ft/Bk/Lf/Rt or PY/NY/NZ/PZ/NX/PX).";
                return null;
            }
            // For example a 4096-wide panorama gives 1024 per face, and a 10000-wide one gives
            // 2048 after rounding and clamping.
            int faceSize = Mathf.Clamp(Mathf.ClosestPowerOfTwo(pano.width / 4), MinPanoFaceSize, MaxPanoFaceSize);
            var faces = new Texture2D[6];
            for (int f = 0; f < 6; f++)
                faces[f] = FaceFromPano(pano, (CubeFace)f, faceSize);
            // The panorama is destroyed only after all six faces have been sampled from it.
            Object.Destroy(pano);
            return faces;
        }

        // Bilinear resample of one cube face out of the panorama.
        private static Texture2D FaceFromPano(Texture2D pano, CubeFace face, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var px = new Color32[size * size];
            // The step is 1/(size-1), so the first and last pixels land exactly on the face edges
            // at 0 and 1, and neighbouring faces share their border samples.
            float inv = 1f / (size - 1);
            for (int py = 0; py < size; py++)
            {
                int row = py * size;
                float v = py * inv;
                for (int px2 = 0; px2 < size; px2++)
                {
                    Vector2 uv = CubePano.DirectionToPanoUV(CubePano.FaceUVToDirection(face, px2 * inv, v));
                    Color c = pano.GetPixelBilinear(uv.x, uv.y);
                    // Alpha is forced opaque so that a transparent panorama does not leave holes
                    // in the sky.
                    c.a = 1f;
                    px[row + px2] = c;
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            tex.name = pano.name + "_" + face.ToString();
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        public static void DestroyAll(Texture2D[] faces)
        {
            if (faces == null) return;
            for (int i = 0; i < faces.Length; i++)
                if (faces[i] != null) Object.Destroy(faces[i]);
        }
    }
}
