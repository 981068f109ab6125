/*
 * Converts a paint project's state to and from a line-based key=value text file. ToText walks the
 * fields in a fixed order and writes one key per line, using the private formatters for floats,
 * booleans, vectors, colours and escaped strings; collections are written as a count key followed
 * by indexed keys such as layer.0.name. Parse normalises line endings, loads every line into one
 * dictionary keyed by the text before the first '=', then pulls each field back out through Get
 * helpers. Those helpers return a default when a key is missing or its value does not parse, and
 * for that reason the order of lines does not matter when reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// The serializable mirror of a paint project: everything needed to resume an
/// unfinished paint-out later, stored as settings and references.
///
/// The format is a hand-rolled line-oriented key=value text file.
/// </summary>
[Serializable]
public class ProjectData {
    /// <summary>
    /// Written as the first line of every file by ToText and read back into version by Parse, where
    /// it is also the default when the key is missing. Nothing in Parse branches on the value.
    /// </summary>
    public const int CurrentVersion = 1;

    // ----- nested records -------------------------------------------------------

    [Serializable]
    public class LayerInfo {
        /// <summary>
        /// Parse uses "Layer " plus the index as the name fallback, not this field default, so a
        /// layer whose name key is missing comes back as, for example, "Layer 3".
        /// </summary>
        public string name = "Layer";
        public float opacity = 1f;
        public int blend;
        public bool visible = true;
        /// <summary>
        /// A value of -1 is both the field default and the fallback Parse uses when the group key
        /// is missing or is not an integer.
        /// </summary>
        public int group = -1;
    }

    /// <summary>
    /// One paint layer belonging to a particular material channel of a particular
    /// submesh.
    /// </summary>
    [Serializable]
    public class ChannelLayerInfo {
        public int submesh;
        public int layer;
        /// <summary>
        /// Parse discards any channel layer whose channel reads back empty. A list that holds such
        /// entries therefore comes back shorter after a save and load, and the positions of later
        /// entries shift.
        /// </summary>
        public string channel = "";
        public string name = "Layer";
        public float opacity = 1f;
        public bool visible = true;
        public int group = -1;
    }

    /// <summary>
    /// A saved brush preset. The three gradient fields are written only when hasGradient is true.
    /// Otherwise they keep the defaults set here on load.
    /// </summary>
    [Serializable]
    public class FavoriteInfo {
        public Color color = Color.white;
        /// <summary>
        /// The value -1 is the default and is also the fallback on load.
        /// </summary>
        public int stampIndex = -1;
        public bool preserveColor;
        public bool hasGradient;
        public Color gradientStart = Color.white;
        public Color gradientEnd = Color.black;
        public int gradientFillMode;
        public bool isAuto;
    }

    /// <summary>
    /// A paint jar entry. normX and normY are saved under the short keys "x" and "y", and a missing
    /// key reads back as 0.
    /// </summary>
    [Serializable]
    public class JarInfo {
        public string brand = "";
        public string line = "";
        public string code = "";
        public string paintName = "";
        public string hex = "";
        public Color color = Color.white;
        public float normX;
        public float normY;
    }

    /// <summary>Paint usage entry, kept separate from the <c>JarInfo</c> entries.
    /// <c>strokes</c> counts how often this paint was used.</summary>
    [Serializable]
    public class PaintUseInfo {
        public string brand = "";
        public string line = "";
        public string code = "";
        public string paintName = "";
        public string hex = "";
        public Color color = Color.white;
        /// <summary>
        /// Written as an invariant-culture integer, and read back as 0 when the key is missing or
        /// not an integer.
        /// </summary>
        public int strokes;
        /// <summary>
        /// Stored as "1" or "0". Unlike the other flags it is read back with GetInt and treated as
        /// true when non-zero, so a stored "true" would load as false.
        /// </summary>
        public bool used;
    }

    /// <summary>
    /// Placement and display settings for one reference image. The four rect values and the two pan
    /// values share one comma-separated line each, and any missing component reads back as 0.
    /// </summary>
    [Serializable]
    public class ReferenceInfo {
        public string fileName = "";
        public float posX;
        public float posY;
        public float width;
        public float height;
        public float zoom = 1f;
        public float panX;
        public float panY;
        public float rotationDeg;
        public float projectionScale = 1f;
        public bool tiled;
        /// <summary>Defaults to visible (false) when absent from the file.</summary>
        public bool hidden;
        public float displayOpacity = 0.7f;
        public bool detailMode;
        public float detailThreshold = 0.5f;
        /// <summary>Defaults to false when absent from the file.</summary>
        public bool active = false;
    }

    /// <summary>
    /// A texture-library entry with a file name and a display name. A name missing on load falls
    /// back to "Texture".
    /// </summary>
    [Serializable]
    public class TextureInfo {
        public string fileName = "";
        public string name = "Texture";
    }

    /// <summary>One credit-bearing source material: the licence record that
    /// travels with the derived material.</summary>
    [Serializable]
    public class OnlineCreditInfo {
        public string provider = "";
        public string assetId = "";
        public string title = "";
        public string authors = "";
        /// <summary>
        /// Parse falls back to the same "CC0 1.0" text when the licence key is missing, so the
        /// field default and the load default agree.
        /// </summary>
        public string licence = "CC0 1.0";
        public string sourceUrl = "";
        public string resolution = "";
        /// <summary>
        /// Kept as opaque text. It is escaped on write and unescaped on read, and never parsed as a
        /// time.
        /// </summary>
        public string fetchedUtc = "";
    }

    // ----- top-level fields -----------------------------------------------------

    public int version = CurrentVersion;
    /// <summary>
    /// Written escaped. It loads as "Untitled" only when the key is absent, so an empty saved name
    /// stays empty.
    /// </summary>
    public string projectName = "Untitled";

    public Vector3 modelPosition = Vector3.zero;
    /// <summary>
    /// An all-zero quaternion read from a file is replaced by this identity default, because a
    /// zero-length quaternion cannot represent a rotation.
    /// </summary>
    public Quaternion modelRotation = Quaternion.identity;
    public Vector3 modelScale = Vector3.one;
    public string starterKind = "";
    public string sourceModelFileName = "";
    public string sourceModelPath = "";
    public string referenceMeshPath = "";
    public bool referenceMeshVisible = true;
    public float referenceMeshOpacity = 0.35f;
    public float referenceFitScale = 1f;
    public float referenceFitX;
    public float referenceFitY;
    public float referenceFitZ;
    public float referenceFitYaw;
    public float referenceFitPitch;
    public float referenceFitRoll;
    public bool exportLinked = false;
    public string exportFolder = "";
    public string exportStem = "";
    public int exportFormat = 0;
    public bool exportAllSubmeshes = true;
    public bool exportAllLayers = false;
    public bool exportMerge = true;
    public string exportTarget = "";
    public string avatarKind = "";
    /// <summary>
    /// Each of these three lists is saved with its own count key, and the counts are not checked
    /// against submeshCount or against one another.
    /// </summary>
    public List<string> meshNames = new List<string>();
    public List<string> submeshDisplayNames = new List<string>();
    public List<string> submeshFileBaseNames = new List<string>();

    /// <summary>
    /// Stored and restored as a plain integer. The submesh-indexed lists do not depend on it for
    /// their own lengths.
    /// </summary>
    public int submeshCount;
    public int paintResolution = 0;
    public int canvasWidth;
    public int canvasHeight;
    public int maskSlotCount;

    /// <summary>
    /// These measurement values all fall back to 0 when their keys are missing.
    /// </summary>
    public float idealTexelUnitsPerMetre;
    public float idealTexelTarget;
    public float idealTexelCloseReading;
    public float idealTexelTypicalReading;
    public int measureKnownIndex;
    public float measureKnownLengthMm;
    public float measureMmPerUnit;
    public float measureExportMmPerUnit;

    /// <summary>
    /// Saved as r,g,b,a under brush.color. A value with fewer than four parts reads back with the
    /// missing channels set to 0, including alpha.
    /// </summary>
    public Color brushColor = Color.white;
    public float brushSize = 0.1f;
    public float brushHardness = 0.9f;
    public float brushOpacity = 1f;
    public bool stampMode = false;

    /// <summary>
    /// Saved under cam.offset. Distance, yaw and pitch each have their own key, and the defaults
    /// here (5, 0, 0) match the Parse fallbacks.
    /// </summary>
    public Vector3 camOffset = Vector3.zero;
    public float camDistance = 5f;
    public float camYaw = 0f;
    public float camPitch = 0f;
    public bool camOrtho = false;
    public float camOrthoSize = 1f;

    /// <summary>
    /// The axis is stored as a plain integer and is not range-checked on load.
    /// </summary>
    public bool symmetryEnabled = false;
    public int symmetryAxis = 0;
    public float symmetryPlane = 0f;

    /// <summary>
    /// Written as one comma-joined line, such as "0,2,5". An empty list writes an empty value, and
    /// Parse reads that back as an empty list.
    /// </summary>
    public List<int> transparentSubmeshes = new List<int>();
    /// <summary>
    /// The length of this list is the baseMatCount. The five lists that follow are read in parallel
    /// by index, and SafeAt covers any of them that is shorter.
    /// </summary>
    public List<int> baseMatIndices = new List<int>();
    public List<Color> baseMatAlbedo = new List<Color>();
    public List<float> baseMatMetallic = new List<float>();
    public List<float> baseMatRough = new List<float>();
    public List<float> baseMatAO = new List<float>();
    public List<float> baseMatHeight = new List<float>();
    public List<LayerInfo> layers = new List<LayerInfo>();
    /// <summary>
    /// Saved and restored as written. It is not compared against the number of layers loaded.
    /// </summary>
    public int activeLayer;
    public List<ChannelLayerInfo> channelLayers = new List<ChannelLayerInfo>();
    public List<ReferenceInfo> references = new List<ReferenceInfo>();
    public List<TextureInfo> libraryTextures = new List<TextureInfo>();
    /// <summary>
    /// The value -1 is both the default and the load fallback when texSelected is missing.
    /// </summary>
    public int selectedTexture = -1;
    public List<OnlineCreditInfo> onlineCredits = new List<OnlineCreditInfo>();
    public List<LiveRegionData> liveRegions = new List<LiveRegionData>();
    /// <summary>
    /// The notes, guides and savedViews lists are written through the entry's own fields. Null
    /// entries are skipped on write, but the count key still includes them.
    /// </summary>
    public List<NoteData> notes = new List<NoteData>();
    public List<GuideData> guides = new List<GuideData>();
    public List<FavoriteInfo> favorites = new List<FavoriteInfo>();
    public List<JarInfo> jars = new List<JarInfo>();
    public List<PaintUseInfo> paintUses = new List<PaintUseInfo>();
    public List<SavedCameraView> savedViews = new List<SavedCameraView>();

    // ----- serialization --------------------------------------------------------

    private static void Line(StringBuilder sb, string key, string value) {
        // Each call produces exactly one "key=value" line ending in '\n'. The value must already
        // be escaped, or it will break the line format if it holds a newline.
        sb.Append(key).Append('=').Append(value).Append('\n');
    }

    /// <summary>
    /// The "R" round-trip format with the invariant culture writes a float so that float.TryParse
    /// in GetF gives back the same value, and it always uses '.' as the decimal point whatever the
    /// machine's locale.
    /// </summary>
    private static string F(float v) {
        return v.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Booleans are stored as "1" or "0". GetB also accepts "true" in any case when reading.
    /// </summary>
    private static string B(bool v) {
        return v ? "1" : "0";
    }

    /// <summary>
    /// Three comma-joined components, for example "0,1.5,-2". GetVec3 splits them back in the same
    /// x, y, z order.
    /// </summary>
    private static string Vec3(Vector3 v) {
        return F(v.x) + "," + F(v.y) + "," + F(v.z);
    }

    /// <summary>
    /// The x, y, z, w order here must match the constructor call in GetQuat.
    /// </summary>
    private static string Quat(Quaternion q) {
        return F(q.x) + "," + F(q.y) + "," + F(q.z) + "," + F(q.w);
    }

    /// <summary>
    /// The r, g, b, a order matches the Color constructor in GetCol.
    /// </summary>
    private static string Col(Color c) {
        return F(c.r) + "," + F(c.g) + "," + F(c.b) + "," + F(c.a);
    }

    /// <summary>
    /// The fallback is returned for a null list, for a negative index, or for an index past the
    /// end. ToText uses it for the parallel baseMat lists, which may be shorter than
    /// baseMatIndices.
    /// </summary>
    private static T SafeAt<T>(List<T> list, int index, T fallback) {
        return (list == null || index < 0 || index >= list.Count) ? fallback : list[index];
    }

    /// <summary>
    /// Null and empty lists both write an empty string, which GetIntList reads as an empty list.
    /// For [3, 7] the result is "3,7".
    /// </summary>
    private static string IntList(List<int> values) {
        if (values == null || values.Count == 0) {
            return "";
        }

        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < values.Count; i++) {
            if (i > 0) {
                sb.Append(',');
            }
            sb.Append(values[i].ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>Minimal escaping so a name/fileName can contain backslashes or
    /// newlines without breaking the line-oriented format.</summary>
    private static string Escape(string s) {
        // Backslashes are doubled first, so that the "\n" added for a newline cannot be confused
        // with an original backslash followed by n. For example, a\b followed by a line break
        // becomes a\\b\n. Carriage returns are dropped and do not survive a round trip.
        if (string.IsNullOrEmpty(s)) {
            return "";
        }
        return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "");
    }

    /// <summary>
    /// Undoes Escape in one left-to-right pass. The pair "\n" becomes a newline, and a doubled
    /// backslash becomes one backslash. A backslash before any other character, or at the very end,
    /// is kept as written.
    /// </summary>
    private static string Unescape(string s) {
        if (string.IsNullOrEmpty(s)) {
            return "";
        }
        StringBuilder sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++) {
            char c = s[i];
            // A plain character, or a lone backslash in the last position, is copied unchanged.
            if (c != '\\' || i + 1 >= s.Length) {
                sb.Append(c);
                continue;
            }
            char n = s[i + 1];
            if (n == 'n') {
                sb.Append('\n');
                // Skipping the second character of the pair stops it from being read again as the
                // start of another escape.
                i++;
            } else if (n == '\\') {
                sb.Append('\\');
                i++;
            } else {
                // Only the backslash is added here. The next loop pass copies the following
                // character normally, so "\t" stays as the two characters \ and t.
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds the whole file in memory. Top-level settings come first, then each collection as a
    /// count line followed by its indexed entries. Every string field goes through Escape, so each
    /// key stays on a single line.
    /// </summary>
    public string ToText() {
        StringBuilder sb = new StringBuilder(2048);

        Line(sb, "version", version.ToString(CultureInfo.InvariantCulture));
        Line(sb, "projectName", Escape(projectName));
        Line(sb, "model.pos", Vec3(modelPosition));
        Line(sb, "model.rot", Quat(modelRotation));
        Line(sb, "model.scale", Vec3(modelScale));
        Line(sb, "submeshCount", submeshCount.ToString(CultureInfo.InvariantCulture));
        Line(sb, "paintResolution", paintResolution.ToString(CultureInfo.InvariantCulture));
        Line(sb, "canvasWidth", canvasWidth.ToString(CultureInfo.InvariantCulture));
        Line(sb, "canvasHeight", canvasHeight.ToString(CultureInfo.InvariantCulture));
        Line(sb, "sourceModel", Escape(sourceModelFileName));
        Line(sb, "sourceModelPath", Escape(sourceModelPath));
        Line(sb, "referenceMeshPath", Escape(referenceMeshPath));
        Line(sb, "referenceMeshVisible", B(referenceMeshVisible));
        Line(sb, "referenceMeshOpacity", F(referenceMeshOpacity));
        Line(sb, "referenceFitScale", F(referenceFitScale));
        Line(sb, "referenceFitX", F(referenceFitX));
        Line(sb, "referenceFitY", F(referenceFitY));
        Line(sb, "referenceFitZ", F(referenceFitZ));
        Line(sb, "referenceFitYaw", F(referenceFitYaw));
        Line(sb, "referenceFitPitch", F(referenceFitPitch));
        Line(sb, "referenceFitRoll", F(referenceFitRoll));
        Line(sb, "exportLinked", B(exportLinked));
        Line(sb, "exportFolder", Escape(exportFolder));
        Line(sb, "exportStem", Escape(exportStem));
        Line(sb, "exportFormat", exportFormat.ToString(CultureInfo.InvariantCulture));
        Line(sb, "exportAllSubmeshes", B(exportAllSubmeshes));
        Line(sb, "exportAllLayers", B(exportAllLayers));
        Line(sb, "exportMerge", B(exportMerge));
        Line(sb, "exportTarget", Escape(exportTarget));
        Line(sb, "avatarKind", Escape(avatarKind));
        Line(sb, "starterKind", Escape(starterKind));
        // The count is written before the entries. Parse reads the count to know which indexed
        // keys to look up, so the count and the indices must stay in step.
        Line(sb, "meshCount", meshNames.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < meshNames.Count; i++) {
            Line(sb, "mesh." + i + ".name", Escape(meshNames[i]));
        }
        Line(sb, "submeshNameCount", submeshDisplayNames.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < submeshDisplayNames.Count; i++) {
            Line(sb, "submeshName." + i, Escape(submeshDisplayNames[i]));
        }
        Line(sb, "submeshFileCount", submeshFileBaseNames.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < submeshFileBaseNames.Count; i++) {
            Line(sb, "submeshFile." + i, Escape(submeshFileBaseNames[i]));
        }
        Line(sb, "maskSlotCount", maskSlotCount.ToString(CultureInfo.InvariantCulture));
        Line(sb, "idealTexels.unitsPerMetre", F(idealTexelUnitsPerMetre));
        Line(sb, "idealTexels.target", F(idealTexelTarget));
        Line(sb, "idealTexels.close", F(idealTexelCloseReading));
        Line(sb, "idealTexels.typical", F(idealTexelTypicalReading));
        Line(sb, "measure.knownIndex", measureKnownIndex.ToString(CultureInfo.InvariantCulture));
        Line(sb, "measure.knownLengthMm", F(measureKnownLengthMm));
        Line(sb, "measure.mmPerUnit", F(measureMmPerUnit));
        Line(sb, "measure.exportMmPerUnit", F(measureExportMmPerUnit));
        Line(sb, "brush.color", Col(brushColor));
        Line(sb, "brush.size", F(brushSize));
        Line(sb, "brush.hardness", F(brushHardness));
        Line(sb, "brush.opacity", F(brushOpacity));
        Line(sb, "brush.stampMode", B(stampMode));
        Line(sb, "cam.offset", Vec3(camOffset));
        Line(sb, "cam.distance", F(camDistance));
        Line(sb, "cam.yaw", F(camYaw));
        Line(sb, "cam.pitch", F(camPitch));
        Line(sb, "cam.ortho", B(camOrtho));
        Line(sb, "cam.orthoSize", F(camOrthoSize));
        Line(sb, "sym.enabled", B(symmetryEnabled));
        Line(sb, "sym.axis", symmetryAxis.ToString(CultureInfo.InvariantCulture));
        Line(sb, "sym.plane", F(symmetryPlane));
        // Written even when the list is empty, so that the key is always present.
        Line(sb, "transparent", IntList(transparentSubmeshes));
        // The baseMat lists are written as a group per index. Each of the five parallel values
        // uses SafeAt with the same fallback that Parse uses, so a short list saves as the values
        // Parse would give it anyway.
        Line(sb, "baseMatCount", baseMatIndices.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < baseMatIndices.Count; i++) {
            string p = "baseMat." + i + ".";
            Line(sb, p + "index", baseMatIndices[i].ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "albedo", Col(SafeAt(baseMatAlbedo, i, new Color(0.5f, 0.5f, 0.5f, 1f))));
            Line(sb, p + "metallic", F(SafeAt(baseMatMetallic, i, 0f)));
            Line(sb, p + "rough", F(SafeAt(baseMatRough, i, 0.5f)));
            Line(sb, p + "ao", F(SafeAt(baseMatAO, i, 1f)));
            Line(sb, p + "height", F(SafeAt(baseMatHeight, i, 0.5f)));
        }
        // activeLayer is written next to the layer count but does not depend on it.
        Line(sb, "layerCount", layers.Count.ToString(CultureInfo.InvariantCulture));
        Line(sb, "activeLayer", activeLayer.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < layers.Count; i++) {
            LayerInfo info = layers[i];
            string p = "layer." + i + ".";
            Line(sb, p + "name", Escape(info.name));
            Line(sb, p + "opacity", F(info.opacity));
            Line(sb, p + "blend", info.blend.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "visible", B(info.visible));
            Line(sb, p + "group", info.group.ToString(CultureInfo.InvariantCulture));
        }
        // Entries are written even when their channel is empty, but Parse drops such entries on
        // load.
        Line(sb, "channelLayerCount", channelLayers.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < channelLayers.Count; i++) {
            ChannelLayerInfo info = channelLayers[i];
            string p = "chlayer." + i + ".";
            Line(sb, p + "submesh", info.submesh.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "channel", Escape(info.channel));
            Line(sb, p + "layer", info.layer.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "name", Escape(info.name));
            Line(sb, p + "opacity", F(info.opacity));
            Line(sb, p + "visible", B(info.visible));
            Line(sb, p + "group", info.group.ToString(CultureInfo.InvariantCulture));
        }
        Line(sb, "refCount", references.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < references.Count; i++) {
            ReferenceInfo info = references[i];
            string p = "ref." + i + ".";
            Line(sb, p + "file", Escape(info.fileName));
            // The position and size go on one line as x,y,width,height, to match the four-element
            // GetFloats call in Parse.
            Line(sb, p + "rect", F(info.posX) + "," + F(info.posY) + "," + F(info.width) + "," + F(info.height));
            Line(sb, p + "zoom", F(info.zoom));
            Line(sb, p + "pan", F(info.panX) + "," + F(info.panY));
            Line(sb, p + "rot", F(info.rotationDeg));
            Line(sb, p + "pscale", F(info.projectionScale));
            Line(sb, p + "tiled", B(info.tiled));
            Line(sb, p + "hidden", B(info.hidden));
            Line(sb, p + "active", B(info.active));
            Line(sb, p + "opacity", F(info.displayOpacity));
            Line(sb, p + "detail", B(info.detailMode));
            Line(sb, p + "dthresh", F(info.detailThreshold));
        }
        // texSelected is written whether or not it points at an existing entry.
        Line(sb, "texCount", libraryTextures.Count.ToString(CultureInfo.InvariantCulture));
        Line(sb, "texSelected", selectedTexture.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < libraryTextures.Count; i++) {
            TextureInfo info = libraryTextures[i];
            string p = "tex." + i + ".";
            Line(sb, p + "file", Escape(info.fileName));
            Line(sb, p + "name", Escape(info.name));
        }
        // Every credit field is escaped, since titles, author lists and URLs are free text.
        Line(sb, "credCount", onlineCredits.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < onlineCredits.Count; i++) {
            OnlineCreditInfo info = onlineCredits[i];
            string p = "cred." + i + ".";
            Line(sb, p + "provider", Escape(info.provider));
            Line(sb, p + "id", Escape(info.assetId));
            Line(sb, p + "title", Escape(info.title));
            Line(sb, p + "authors", Escape(info.authors));
            Line(sb, p + "licence", Escape(info.licence));
            Line(sb, p + "url", Escape(info.sourceUrl));
            Line(sb, p + "res", Escape(info.resolution));
            Line(sb, p + "fetched", Escape(info.fetchedUtc));
        }
        // Each region writes its full set of keys whatever its fill type, so that gradient and
        // overlay settings survive a switch between fill types.
        Line(sb, "regionCount", liveRegions.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < liveRegions.Count; i++) {
            LiveRegionData r = liveRegions[i];
            string p = "region." + i + ".";
            Line(sb, p + "name", Escape(r.name));
            Line(sb, p + "shape", r.shapeMode.ToString(CultureInfo.InvariantCulture));
            // Points are joined as "x,y" pairs separated by ';'. For example, two points give
            // "0.1,0.2;0.3,0.4", and Parse splits on ';' first and then on ','.
            StringBuilder pts = new StringBuilder();
            for (int j = 0; j < r.points.Count; j++) {
                if (j > 0) {
                    pts.Append(';');
                }
                pts.Append(F(r.points[j].x)).Append(',').Append(F(r.points[j].y));
            }
            Line(sb, p + "pts", pts.ToString());
            Line(sb, p + "hasCam", B(r.hasCamera));
            // The camera offset goes on one line, while distance, yaw and pitch share the camView
            // line. Both lines are read back with GetFloats.
            Line(sb, p + "camOff", F(r.camOffset.x) + "," + F(r.camOffset.y) + "," + F(r.camOffset.z));
            Line(sb, p + "camView", F(r.camDistance) + "," + F(r.camYaw) + "," + F(r.camPitch));
            Line(sb, p + "camOrtho", B(r.camOrtho));
            Line(sb, p + "camOrthoSize", F(r.camOrthoSize));
            Line(sb, p + "fillType", r.fillType.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "solid", Col(r.solidColor));
            Line(sb, p + "gStart", Col(r.gradStart));
            Line(sb, p + "gEnd", Col(r.gradEnd));
            Line(sb, p + "gMode", r.gradMode.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "gAngle", F(r.gradAngleRad));
            Line(sb, p + "gExtent", F(r.gradManualExtentPx));
            Line(sb, p + "gRadCtrSet", B(r.gradRadialCenterSet));
            Line(sb, p + "gRadCtr", F(r.gradRadialCenter.x) + "," + F(r.gradRadialCenter.y));
            Line(sb, p + "gRadRadius", F(r.gradRadialRadiusPx));
            Line(sb, p + "feather", F(r.featherPx));
            Line(sb, p + "invert", B(r.invert));
            Line(sb, p + "through", B(r.paintThrough));
            Line(sb, p + "ovFile", Escape(r.overlayFile));
            // The centre and size are packed as cx,cy,w,h. Parse splits the first two into
            // overlayCenter and the last two into overlaySize.
            Line(sb, p + "ovRect", F(r.overlayCenter.x) + "," + F(r.overlayCenter.y) + "," + F(r.overlaySize.x) + "," + F(r.overlaySize.y));
            Line(sb, p + "ovRot", F(r.overlayRotRad));
            Line(sb, p + "ovTiled", B(r.overlayTiled));
            Line(sb, p + "ovOpacity", F(r.overlayOpacity));
        }
        Line(sb, "noteCount", notes.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < notes.Count; i++) {
            NoteData n = notes[i];
            // A null note is skipped, but noteCount has already counted it. On load that index
            // finds no keys and becomes a note built entirely from defaults.
            if (n == null) {
                continue;
            }
            string p = "note." + i + ".";
            Line(sb, p + "title", Escape(n.title));
            Line(sb, p + "body", Escape(n.body));
            Line(sb, p + "pos", F(n.windowX) + "," + F(n.windowY));
            Line(sb, p + "size", F(n.windowW) + "," + F(n.windowH));
            Line(sb, p + "font", F(n.fontSize));
            Line(sb, p + "collapsed", B(n.collapsed));
            Line(sb, p + "marker", B(n.showMarker));
            Line(sb, p + "hasPtr", B(n.hasPointer));
            Line(sb, p + "aimed", B(n.pointerAimed));
            Line(sb, p + "anchor", Vec3(n.anchorLocal));
        }
        // Null guides are skipped in the same way. Their index loads back as a horizontal guide at
        // 0.5.
        Line(sb, "guideCount", guides.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < guides.Count; i++) {
            GuideData g = guides[i];
            if (g == null) {
                continue;
            }
            string p = "guide." + i + ".";
            Line(sb, p + "horiz", B(g.horizontal));
            Line(sb, p + "pos", F(g.position));
        }
        Line(sb, "viewCount", savedViews.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < savedViews.Count; i++) {
            SavedCameraView view = savedViews[i];
            if (view == null) {
                continue;
            }
            string p = "view." + i + ".";
            Line(sb, p + "slot", view.slot.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "name", Escape(view.name));
            Line(sb, p + "offset", Vec3(view.offset));
            Line(sb, p + "distance", F(view.distance));
            Line(sb, p + "yaw", F(view.yaw));
            Line(sb, p + "pitch", F(view.pitch));
            Line(sb, p + "ortho", B(view.orthographic));
            Line(sb, p + "orthoSize", F(view.orthoSize));
            // The thumbnail is written only when present, to keep a large Base64 value out of the
            // file when there is none. A missing key loads as an empty string.
            if (!string.IsNullOrEmpty(view.thumbnailPngBase64)) {
                Line(sb, p + "thumb", Escape(view.thumbnailPngBase64));
            }
        }
        // Favorites are not null-checked, unlike notes, guides and views.
        Line(sb, "favCount", favorites.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < favorites.Count; i++) {
            FavoriteInfo f = favorites[i];
            string p = "fav." + i + ".";
            Line(sb, p + "color", Col(f.color));
            Line(sb, p + "stampIndex", f.stampIndex.ToString(CultureInfo.InvariantCulture));
            Line(sb, p + "preserve", B(f.preserveColor));
            Line(sb, p + "hasGrad", B(f.hasGradient));
            Line(sb, p + "isAuto", B(f.isAuto));
            // The gradient keys are written only for gradient favorites. Parse reads them back
            // only when hasGrad is true, so the two sides stay consistent.
            if (f.hasGradient) {
                Line(sb, p + "gradStart", Col(f.gradientStart));
                Line(sb, p + "gradEnd", Col(f.gradientEnd));
                Line(sb, p + "gradFill", f.gradientFillMode.ToString(CultureInfo.InvariantCulture));
            }
        }
        Line(sb, "jarCount", jars.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < jars.Count; i++) {
            JarInfo j = jars[i];
            string p = "jar." + i + ".";
            Line(sb, p + "brand", Escape(j.brand));
            Line(sb, p + "line", Escape(j.line));
            Line(sb, p + "code", Escape(j.code));
            Line(sb, p + "name", Escape(j.paintName));
            Line(sb, p + "hex", Escape(j.hex));
            Line(sb, p + "color", Col(j.color));
            Line(sb, p + "x", F(j.normX));
            Line(sb, p + "y", F(j.normY));
        }
        // Paint uses are kept in their own list with their own keys, apart from the jars, even
        // though they share brand, line, code, name, hex and color.
        Line(sb, "paintUseCount", paintUses.Count.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < paintUses.Count; i++) {
            PaintUseInfo u = paintUses[i];
            string p = "paintUse." + i + ".";
            Line(sb, p + "brand", Escape(u.brand));
            Line(sb, p + "line", Escape(u.line));
            Line(sb, p + "code", Escape(u.code));
            Line(sb, p + "name", Escape(u.paintName));
            Line(sb, p + "hex", Escape(u.hex));
            Line(sb, p + "color", Col(u.color));
            Line(sb, p + "strokes", u.strokes.ToString(CultureInfo.InvariantCulture));
            // Written as "1" or "0" directly, which is the form GetInt reads back.
            Line(sb, p + "used", u.used ? "1" : "0");
        }

        // The text ends with '\n'. Parse ignores the empty final piece that this produces.
        return sb.ToString();
    }

    /// <summary>
    /// The value is returned raw, still escaped. String fields pass it through Unescape.
    /// </summary>
    private static string GetStr(Dictionary<string, string> m, string k, string def) {
        return m.TryGetValue(k, out string v) ? v : def;
    }

    /// <summary>
    /// A missing key or a value that is not an integer, such as "1.5" or "abc", gives the default.
    /// </summary>
    private static int GetInt(Dictionary<string, string> m, string k, int def) {
        return m.TryGetValue(k, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : def;
    }

    /// <summary>Reads an entry count; every entry takes at least one line, so a
    /// count is never larger than the number of keys in the file.</summary>
    private static int GetCount(Dictionary<string, string> m, string k) {
        // The count is clamped to the range from 0 to the number of keys. For example, a file with
        // 40 keys that claims layerCount=1000000 loops only 40 times, and a negative count loops
        // zero times.
        int n = GetInt(m, k, 0);
        return n < 0 ? 0 : Math.Min(n, m.Count);
    }

    /// <summary>
    /// A value that fails to parse gives the default. Values written by F always parse, because
    /// they use the same invariant culture.
    /// </summary>
    private static float GetF(Dictionary<string, string> m, string k, float def) {
        return m.TryGetValue(k, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : def;
    }

    /// <summary>
    /// Only "1" or a case-insensitive "true" count as true. Any other value that is present, such
    /// as "0", "yes" or an empty value, gives false, not the default.
    /// </summary>
    private static bool GetB(Dictionary<string, string> m, string k, bool def) {
        if (!m.TryGetValue(k, out string v)) {
            return def;
        }
        return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The result always has exactly count elements. Parts that are missing or do not parse stay 0,
    /// so "1,x" with count 3 gives [1, 0, 0]. A missing key returns all zeros, not a caller
    /// default.
    /// </summary>
    private static float[] GetFloats(Dictionary<string, string> m, string k, int count) {
        float[] result = new float[count];
        if (!m.TryGetValue(k, out string v)) {
            return result;
        }
        string[] parts = v.Split(',');
        for (int i = 0; i < count && i < parts.Length; i++) {
            if (float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) {
                result[i] = r;
            }
        }
        return result;
    }

    /// <summary>
    /// The default is used only when the key is absent. A present but malformed value gives zeros
    /// in its bad components.
    /// </summary>
    private static Vector3 GetVec3(Dictionary<string, string> m, string k, Vector3 def) {
        if (!m.ContainsKey(k)) {
            return def;
        }
        float[] f = GetFloats(m, k, 3);
        return new Vector3(f[0], f[1], f[2]);
    }

    /// <summary>
    /// If the key is absent, or its four parts are all zero or unparseable, the default is
    /// returned. Any other mix of parsed values is used as read, without normalising.
    /// </summary>
    private static Quaternion GetQuat(Dictionary<string, string> m, string k, Quaternion def) {
        if (!m.ContainsKey(k)) {
            return def;
        }
        float[] f = GetFloats(m, k, 4);
        Quaternion q = new Quaternion(f[0], f[1], f[2], f[3]);
        return (q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f) ? def : q;
    }

    /// <summary>
    /// Only a missing key gives the default. "1,0,0" loads as opaque-less red with alpha 0, because
    /// the fourth component falls back to 0.
    /// </summary>
    private static Color GetCol(Dictionary<string, string> m, string k, Color def) {
        if (!m.ContainsKey(k)) {
            return def;
        }
        float[] f = GetFloats(m, k, 4);
        return new Color(f[0], f[1], f[2], f[3]);
    }

    /// <summary>
    /// Parts that do not parse are skipped, not replaced, so "1,,3" gives [1, 3]. A missing or
    /// empty value gives an empty list.
    /// </summary>
    private static List<int> GetIntList(Dictionary<string, string> m, string k) {
        List<int> result = new List<int>();
        if (m.TryGetValue(k, out string v) && v.Length > 0) {
            string[] parts = v.Split(',');
            foreach (string p in parts) {
                if (int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r)) {
                    result.Add(r);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Returns null only for null or empty input. Any other text, even with no valid lines, gives a
    /// fully defaulted project. Each collection is rebuilt from its count key followed by its
    /// indexed keys.
    /// </summary>
    public static ProjectData Parse(string text) {
        if (string.IsNullOrEmpty(text)) {
            return null;
        }

        Dictionary<string, string> map = new Dictionary<string, string>();
        // CRLF and lone CR are both turned into '\n', so files saved with any line ending split
        // the same way.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (string raw in lines) {
            if (raw.Length == 0) {
                continue;
            }
            // The split is at the first '=' only, so values can contain '=', such as Base64
            // padding in thumbnails. Lines with no '=' are ignored.
            int eq = raw.IndexOf('=');
            if (eq < 0) {
                continue;
            }
            string key = raw.Substring(0, eq);
            string value = raw.Substring(eq + 1);
            // A later line with the same key overwrites an earlier one, so the last occurrence
            // wins.
            map[key] = value;
        }

        // A new object starts with every field at its declared default. The lines below overwrite
        // each one with the file value or the matching fallback.
        ProjectData d = new ProjectData();
        d.version = GetInt(map, "version", CurrentVersion);
        d.projectName = Unescape(GetStr(map, "projectName", "Untitled"));
        d.modelPosition = GetVec3(map, "model.pos", Vector3.zero);
        // GetQuat also falls back to identity when the stored rotation is all zeros.
        d.modelRotation = GetQuat(map, "model.rot", Quaternion.identity);
        d.modelScale = GetVec3(map, "model.scale", Vector3.one);
        d.submeshCount = GetInt(map, "submeshCount", 0);
        d.paintResolution = GetInt(map, "paintResolution", 0);
        d.canvasWidth = GetInt(map, "canvasWidth", 0);
        d.canvasHeight = GetInt(map, "canvasHeight", 0);
        d.sourceModelFileName = Unescape(GetStr(map, "sourceModel", ""));
        d.sourceModelPath = Unescape(GetStr(map, "sourceModelPath", ""));
        d.referenceMeshPath = Unescape(GetStr(map, "referenceMeshPath", ""));
        d.referenceMeshVisible = GetB(map, "referenceMeshVisible", true);
        d.referenceMeshOpacity = GetF(map, "referenceMeshOpacity", 0.35f);
        d.referenceFitScale = GetF(map, "referenceFitScale", 1f);
        d.referenceFitX = GetF(map, "referenceFitX", 0f);
        d.referenceFitY = GetF(map, "referenceFitY", 0f);
        d.referenceFitZ = GetF(map, "referenceFitZ", 0f);
        d.referenceFitYaw = GetF(map, "referenceFitYaw", 0f);
        d.referenceFitPitch = GetF(map, "referenceFitPitch", 0f);
        d.referenceFitRoll = GetF(map, "referenceFitRoll", 0f);
        d.exportLinked = GetB(map, "exportLinked", false);
        d.exportFolder = Unescape(GetStr(map, "exportFolder", ""));
        d.exportStem = Unescape(GetStr(map, "exportStem", ""));
        d.exportFormat = GetInt(map, "exportFormat", 0);
        d.exportAllSubmeshes = GetB(map, "exportAllSubmeshes", true);
        d.exportAllLayers = GetB(map, "exportAllLayers", false);
        d.exportMerge = GetB(map, "exportMerge", true);
        d.exportTarget = Unescape(GetStr(map, "exportTarget", ""));
        d.avatarKind = Unescape(GetStr(map, "avatarKind", ""));
        d.starterKind = Unescape(GetStr(map, "starterKind", ""));

        // Entries missing from the file inside the counted range load as empty strings, so each
        // list keeps the length its count key gives.
        int meshCount = GetCount(map, "meshCount");
        for (int i = 0; i < meshCount; i++) {
            d.meshNames.Add(Unescape(GetStr(map, "mesh." + i + ".name", "")));
        }
        int subankNames = GetCount(map, "submeshNameCount");
        for (int i = 0; i < subankNames; i++) {
            d.submeshDisplayNames.Add(Unescape(GetStr(map, "submeshName." + i, "")));
        }
        int subankFiles = GetCount(map, "submeshFileCount");
        for (int i = 0; i < subankFiles; i++) {
            d.submeshFileBaseNames.Add(Unescape(GetStr(map, "submeshFile." + i, "")));
        }

        d.maskSlotCount = GetInt(map, "maskSlotCount", 0);
        d.idealTexelUnitsPerMetre = GetF(map, "idealTexels.unitsPerMetre", 0f);
        d.idealTexelTarget = GetF(map, "idealTexels.target", 0f);
        d.idealTexelCloseReading = GetF(map, "idealTexels.close", 0f);
        d.idealTexelTypicalReading = GetF(map, "idealTexels.typical", 0f);
        d.measureKnownIndex = GetInt(map, "measure.knownIndex", 0);
        d.measureKnownLengthMm = GetF(map, "measure.knownLengthMm", 0f);
        d.measureMmPerUnit = GetF(map, "measure.mmPerUnit", 0f);
        d.measureExportMmPerUnit = GetF(map, "measure.exportMmPerUnit", 0f);
        d.brushColor = GetCol(map, "brush.color", Color.white);
        d.brushSize = GetF(map, "brush.size", 0.1f);
        d.brushHardness = GetF(map, "brush.hardness", 0.9f);
        d.brushOpacity = GetF(map, "brush.opacity", 1f);
        d.stampMode = GetB(map, "brush.stampMode", false);
        d.camOffset = GetVec3(map, "cam.offset", Vector3.zero);
        d.camDistance = GetF(map, "cam.distance", 5f);
        d.camYaw = GetF(map, "cam.yaw", 0f);
        d.camPitch = GetF(map, "cam.pitch", 0f);
        d.camOrtho = GetB(map, "cam.ortho", false);
        d.camOrthoSize = GetF(map, "cam.orthoSize", 1f);
        d.symmetryEnabled = GetB(map, "sym.enabled", false);
        d.symmetryAxis = GetInt(map, "sym.axis", 0);
        d.symmetryPlane = GetF(map, "sym.plane", 0f);
        d.transparentSubmeshes = GetIntList(map, "transparent");

        int baseMatCount = GetCount(map, "baseMatCount");
        for (int i = 0; i < baseMatCount; i++) {
            string p = "baseMat." + i + ".";
            // When an index key is missing, the entry's own position i is used in its place.
            d.baseMatIndices.Add(GetInt(map, p + "index", i));
            d.baseMatAlbedo.Add(GetCol(map, p + "albedo", new Color(0.5f, 0.5f, 0.5f, 1f)));
            d.baseMatMetallic.Add(GetF(map, p + "metallic", 0f));
            d.baseMatRough.Add(GetF(map, p + "rough", 0.5f));
            d.baseMatAO.Add(GetF(map, p + "ao", 1f));
            d.baseMatHeight.Add(GetF(map, p + "height", 0.5f));
        }

        int layerCount = GetCount(map, "layerCount");
        // Read separately from layerCount and not clamped to it.
        d.activeLayer = GetInt(map, "activeLayer", 0);
        for (int i = 0; i < layerCount; i++) {
            string p = "layer." + i + ".";
            LayerInfo info = new LayerInfo();
            info.name = Unescape(GetStr(map, p + "name", "Layer " + i));
            info.opacity = GetF(map, p + "opacity", 1f);
            info.blend = GetInt(map, p + "blend", 0);
            info.visible = GetB(map, p + "visible", true);
            info.group = GetInt(map, p + "group", -1);
            d.layers.Add(info);
        }

        int chLayerCount = GetCount(map, "channelLayerCount");
        for (int i = 0; i < chLayerCount; i++) {
            string p = "chlayer." + i + ".";
            ChannelLayerInfo info = new ChannelLayerInfo();
            info.submesh = GetInt(map, p + "submesh", 0);
            info.channel = Unescape(GetStr(map, p + "channel", ""));
            info.layer = GetInt(map, p + "layer", 0);
            info.name = Unescape(GetStr(map, p + "name", "Layer " + i));
            info.opacity = GetF(map, p + "opacity", 1f);
            info.visible = GetB(map, p + "visible", true);
            info.group = GetInt(map, p + "group", -1);
            // Entries whose channel reads back empty are dropped. Their index in the file is not
            // preserved in the list.
            if (!string.IsNullOrEmpty(info.channel)) {
                d.channelLayers.Add(info);
            }
        }

        int refCount = GetCount(map, "refCount");
        for (int i = 0; i < refCount; i++) {
            string p = "ref." + i + ".";
            ReferenceInfo info = new ReferenceInfo();
            info.fileName = Unescape(GetStr(map, p + "file", ""));
            // A missing rect gives a zero position and size, not the field defaults.
            float[] rect = GetFloats(map, p + "rect", 4);
            info.posX = rect[0];
            info.posY = rect[1];
            info.width = rect[2];
            info.height = rect[3];
            info.zoom = GetF(map, p + "zoom", 1f);
            float[] pan = GetFloats(map, p + "pan", 2);
            info.panX = pan[0];
            info.panY = pan[1];
            info.rotationDeg = GetF(map, p + "rot", 0f);
            info.projectionScale = GetF(map, p + "pscale", 1f);
            info.tiled = GetB(map, p + "tiled", false);
            info.hidden = GetB(map, p + "hidden", false);
            // Like hidden, this defaults to false when absent, matching the field initialiser.
            info.active = GetB(map, p + "active", false);
            info.displayOpacity = GetF(map, p + "opacity", 0.7f);
            info.detailMode = GetB(map, p + "detail", false);
            info.detailThreshold = GetF(map, p + "dthresh", 0.5f);
            d.references.Add(info);
        }
        int texCount = GetCount(map, "texCount");
        // texSelected is read before the entries and kept as written, even if it is outside the
        // loaded list.
        d.selectedTexture = GetInt(map, "texSelected", -1);
        for (int i = 0; i < texCount; i++) {
            string p = "tex." + i + ".";
            TextureInfo info = new TextureInfo();
            info.fileName = Unescape(GetStr(map, p + "file", ""));
            info.name = Unescape(GetStr(map, p + "name", "Texture"));
            d.libraryTextures.Add(info);
        }
        int credCount = GetCount(map, "credCount");
        for (int i = 0; i < credCount; i++) {
            string p = "cred." + i + ".";
            OnlineCreditInfo info = new OnlineCreditInfo();
            info.provider = Unescape(GetStr(map, p + "provider", ""));
            info.assetId = Unescape(GetStr(map, p + "id", ""));
            info.title = Unescape(GetStr(map, p + "title", ""));
            info.authors = Unescape(GetStr(map, p + "authors", ""));
            info.licence = Unescape(GetStr(map, p + "licence", "CC0 1.0"));
            info.sourceUrl = Unescape(GetStr(map, p + "url", ""));
            info.resolution = Unescape(GetStr(map, p + "res", ""));
            info.fetchedUtc = Unescape(GetStr(map, p + "fetched", ""));
            d.onlineCredits.Add(info);
        }
        int regionCount = GetCount(map, "regionCount");
        for (int i = 0; i < regionCount; i++) {
            string p = "region." + i + ".";
            LiveRegionData r = new LiveRegionData();
            // Region names fall back to "Region" when the key is missing.
            r.name = Unescape(GetStr(map, p + "name", "Region"));
            r.shapeMode = GetInt(map, p + "shape", 0);
            string pts = GetStr(map, p + "pts", "");
            if (!string.IsNullOrEmpty(pts)) {
                // Malformed pairs are dropped, not zero-filled. For example, "1,2;bad;3,4" gives
                // two points.
                string[] pairs = pts.Split(';');
                foreach (string pair in pairs) {
                    string[] xy = pair.Split(',');
                    if (xy.Length >= 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float px) && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float py)) {
                        r.points.Add(new Vector2(px, py));
                    }
                }
            }
            r.hasCamera = GetB(map, p + "hasCam", false);
            r.camOffset = GetVec3(map, p + "camOff", Vector3.zero);
            // A missing camView gives 0 for distance, yaw and pitch, while camOrthoSize below
            // falls back to 1.
            float[] cv = GetFloats(map, p + "camView", 3);
            r.camDistance = cv[0];
            r.camYaw = cv[1];
            r.camPitch = cv[2];
            r.camOrtho = GetB(map, p + "camOrtho", false);
            r.camOrthoSize = GetF(map, p + "camOrthoSize", 1f);
            r.fillType = GetInt(map, p + "fillType", 0);
            r.solidColor = GetCol(map, p + "solid", Color.white);
            r.gradStart = GetCol(map, p + "gStart", Color.white);
            r.gradEnd = GetCol(map, p + "gEnd", Color.black);
            r.gradMode = GetInt(map, p + "gMode", 0);
            r.gradAngleRad = GetF(map, p + "gAngle", 0f);
            // Both the manual extent and the radial radius fall back to -1 when missing. The
            // radial centre falls back to (0,0).
            r.gradManualExtentPx = GetF(map, p + "gExtent", -1f);
            r.gradRadialCenterSet = GetB(map, p + "gRadCtrSet", false);
            float[] ctr = GetFloats(map, p + "gRadCtr", 2);
            r.gradRadialCenter = new Vector2(ctr[0], ctr[1]);
            r.gradRadialRadiusPx = GetF(map, p + "gRadRadius", -1f);
            r.featherPx = GetF(map, p + "feather", 0f);
            r.invert = GetB(map, p + "invert", false);
            r.paintThrough = GetB(map, p + "through", false);
            r.overlayFile = Unescape(GetStr(map, p + "ovFile", ""));
            float[] ovr = GetFloats(map, p + "ovRect", 4);
            r.overlayCenter = new Vector2(ovr[0], ovr[1]);
            r.overlaySize = new Vector2(ovr[2], ovr[3]);
            r.overlayRotRad = GetF(map, p + "ovRot", 0f);
            r.overlayTiled = GetB(map, p + "ovTiled", false);
            r.overlayOpacity = GetF(map, p + "ovOpacity", 1f);
            d.liveRegions.Add(r);
        }
        int noteCount = GetCount(map, "noteCount");
        for (int i = 0; i < noteCount; i++) {
            string p = "note." + i + ".";
            NoteData n = new NoteData();
            // Note ids are not stored. They are assigned from position on each load, starting at
            // 1.
            n.id = i + 1;
            n.title = Unescape(GetStr(map, p + "title", "Note"));
            n.body = Unescape(GetStr(map, p + "body", ""));
            float[] pos = GetFloats(map, p + "pos", 2);
            n.windowX = pos[0];
            n.windowY = pos[1];
            float[] size = GetFloats(map, p + "size", 2);
            // A saved size of 1 or less, including a missing size key, is replaced with 260 by
            // 200.
            n.windowW = size[0] > 1f ? size[0] : 260f;
            n.windowH = size[1] > 1f ? size[1] : 200f;
            n.fontSize = GetF(map, p + "font", 12f);
            n.collapsed = GetB(map, p + "collapsed", false);
            n.showMarker = GetB(map, p + "marker", false);
            n.hasPointer = GetB(map, p + "hasPtr", false);
            // When the aimed key is absent, it follows hasPointer as already loaded for this note.
            n.pointerAimed = GetB(map, p + "aimed", n.hasPointer);
            n.anchorLocal = GetVec3(map, p + "anchor", Vector3.zero);
            d.notes.Add(n);
        }
        int guideCount = GetCount(map, "guideCount");
        for (int i = 0; i < guideCount; i++) {
            string p = "guide." + i + ".";
            GuideData g = new GuideData();
            g.horizontal = GetB(map, p + "horiz", true);
            // A stored position outside 0..1 is clamped. For example, 1.4 loads as 1.
            g.position = Mathf.Clamp01(GetF(map, p + "pos", 0.5f));
            d.guides.Add(g);
        }
        int viewCount = GetCount(map, "viewCount");
        for (int i = 0; i < viewCount; i++) {
            string p = "view." + i + ".";
            SavedCameraView view = new SavedCameraView();
            int slot = GetInt(map, p + "slot", 0);
            // Only slots 1 to 9 are kept. Any other stored value, including a missing one, becomes
            // 0.
            view.slot = slot >= 1 && slot <= 9 ? slot : 0;
            view.name = Unescape(GetStr(map, p + "name", ""));
            view.offset = GetVec3(map, p + "offset", Vector3.zero);
            view.distance = GetF(map, p + "distance", 5f);
            view.yaw = GetF(map, p + "yaw", 0f);
            view.pitch = GetF(map, p + "pitch", 0f);
            view.orthographic = GetB(map, p + "ortho", false);
            view.orthoSize = GetF(map, p + "orthoSize", 1f);
            // A missing thumb key gives an empty string, the same state in which ToText omits the
            // key.
            view.thumbnailPngBase64 = Unescape(GetStr(map, p + "thumb", ""));
            d.savedViews.Add(view);
        }
        int favCount = GetCount(map, "favCount");
        for (int i = 0; i < favCount; i++) {
            string p = "fav." + i + ".";
            FavoriteInfo f = new FavoriteInfo();
            f.color = GetCol(map, p + "color", Color.white);
            f.stampIndex = GetInt(map, p + "stampIndex", -1);
            f.preserveColor = GetB(map, p + "preserve", false);
            f.hasGradient = GetB(map, p + "hasGrad", false);
            f.isAuto = GetB(map, p + "isAuto", false);
            // The gradient keys are read only when hasGrad is true. Otherwise the field defaults
            // (white, black, 0) stay in place, even if gradient keys exist in the file.
            if (f.hasGradient) {
                f.gradientStart = GetCol(map, p + "gradStart", Color.white);
                f.gradientEnd = GetCol(map, p + "gradEnd", Color.black);
                f.gradientFillMode = GetInt(map, p + "gradFill", 0);
            }
            d.favorites.Add(f);
        }
        int jarCount = GetCount(map, "jarCount");
        for (int i = 0; i < jarCount; i++) {
            string p = "jar." + i + ".";
            JarInfo j = new JarInfo();
            j.brand = Unescape(GetStr(map, p + "brand", ""));
            j.line = Unescape(GetStr(map, p + "line", ""));
            j.code = Unescape(GetStr(map, p + "code", ""));
            j.paintName = Unescape(GetStr(map, p + "name", ""));
            j.hex = Unescape(GetStr(map, p + "hex", ""));
            j.color = GetCol(map, p + "color", Color.white);
            j.normX = GetF(map, p + "x", 0f);
            j.normY = GetF(map, p + "y", 0f);
            d.jars.Add(j);
        }
        int paintUseCount = GetCount(map, "paintUseCount");
        for (int i = 0; i < paintUseCount; i++) {
            string p = "paintUse." + i + ".";
            PaintUseInfo u = new PaintUseInfo();
            u.brand = Unescape(GetStr(map, p + "brand", ""));
            u.line = Unescape(GetStr(map, p + "line", ""));
            u.code = Unescape(GetStr(map, p + "code", ""));
            u.paintName = Unescape(GetStr(map, p + "name", ""));
            u.hex = Unescape(GetStr(map, p + "hex", ""));
            u.color = GetCol(map, p + "color", Color.white);
            u.strokes = GetInt(map, p + "strokes", 0);
            // Any non-zero integer counts as used. A non-numeric value reads as 0 and so as false.
            u.used = GetInt(map, p + "used", 0) != 0;
            d.paintUses.Add(u);
        }

        // The result is built completely from the map. The input text is not kept, so keys this
        // code does not know about are lost on the next save.
        return d;
    }
}
