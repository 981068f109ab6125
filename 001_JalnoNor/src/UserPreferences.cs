using UnityEngine;

/// <summary>
/// The user's settings, kept in PlayerPrefs under "smp." + the setting's name. Each setting has a
/// Get that takes the caller's default (used until the setting is first saved) and a Save.
/// </summary>
public static class UserPreferences
{
    /// <summary>
    /// The key strings are the storage format. Renaming one makes existing users lose that saved
    /// value and see the caller's default again. No getter here clamps or checks ranges: a float
    /// saved as -3 comes back as -3, so any limits belong to the caller.
    /// </summary>
    public static float GetAOFalloff(float defaultValue) => PlayerPrefs.GetFloat("smp.AOFalloff", defaultValue);
    public static void SaveAOFalloff(float value) => PlayerPrefs.SetFloat("smp.AOFalloff", value);
    public static float GetAOReach(float defaultValue) => PlayerPrefs.GetFloat("smp.AOReach", defaultValue);
    public static void SaveAOReach(float value) => PlayerPrefs.SetFloat("smp.AOReach", value);
    public static float GetAOStrength(float defaultValue) => PlayerPrefs.GetFloat("smp.AOStrength", defaultValue);
    public static void SaveAOStrength(float value) => PlayerPrefs.SetFloat("smp.AOStrength", value);
    public static int GetAOSupersample(int defaultValue) => PlayerPrefs.GetInt("smp.AOSupersample", defaultValue);
    public static void SaveAOSupersample(int value) => PlayerPrefs.SetInt("smp.AOSupersample", value);
    /// <summary>
    /// Booleans go through GetBool and SetBool below and are stored as the ints 1 and 0. A bool and
    /// an int setting therefore must not share a key.
    /// </summary>
    public static bool GetAiToolsEnabled(bool defaultValue) => GetBool("smp.AiToolsEnabled", defaultValue);
    public static void SaveAiToolsEnabled(bool value) => SetBool("smp.AiToolsEnabled", value);
    /// <summary>
    /// Folder settings take no caller default. They return "" until a folder is saved, so callers
    /// have to treat "" as no folder chosen rather than as a path.
    /// </summary>
    public static string GetAnimationsFolder() => PlayerPrefs.GetString("smp.AnimationsFolder", "");
    public static void SaveAnimationsFolder(string value) => PlayerPrefs.SetString("smp.AnimationsFolder", value);
    public static bool GetAutoScaleOnImport(bool defaultValue) => GetBool("smp.AutoScaleOnImport", defaultValue);
    public static void SaveAutoScaleOnImport(bool value) => SetBool("smp.AutoScaleOnImport", value);
    /// <summary>
    /// This is the one boolean with an optional default. A call with no argument reads the seam fix
    /// as on until the user turns it off.
    /// </summary>
    public static bool GetAutoSeamFix(bool defaultValue = true) => GetBool("smp.AutoSeamFix", defaultValue);
    public static void SaveAutoSeamFix(bool value) => SetBool("smp.AutoSeamFix", value);
    public static bool GetAutoSelectSubmesh(bool defaultValue) => GetBool("smp.AutoSelectSubmesh", defaultValue);
    public static void SaveAutoSelectSubmesh(bool value) => SetBool("smp.AutoSelectSubmesh", value);
    public static float GetBlurAmount(float defaultValue) => PlayerPrefs.GetFloat("smp.BlurAmount", defaultValue);
    public static void SaveBlurAmount(float value) => PlayerPrefs.SetFloat("smp.BlurAmount", value);
    public static float GetBlurFalloff(float defaultValue) => PlayerPrefs.GetFloat("smp.BlurFalloff", defaultValue);
    public static void SaveBlurFalloff(float value) => PlayerPrefs.SetFloat("smp.BlurFalloff", value);
    public static float GetBreakupAmount(float defaultValue) => PlayerPrefs.GetFloat("smp.BreakupAmount", defaultValue);
    public static void SaveBreakupAmount(float value) => PlayerPrefs.SetFloat("smp.BreakupAmount", value);
    public static float GetBreakupContrast(float defaultValue) => PlayerPrefs.GetFloat("smp.BreakupContrast", defaultValue);
    public static void SaveBreakupContrast(float value) => PlayerPrefs.SetFloat("smp.BreakupContrast", value);
    public static float GetBreakupGrain(float defaultValue) => PlayerPrefs.GetFloat("smp.BreakupGrain", defaultValue);
    public static void SaveBreakupGrain(float value) => PlayerPrefs.SetFloat("smp.BreakupGrain", value);
    public static float GetBreakupSeed(float defaultValue) => PlayerPrefs.GetFloat("smp.BreakupSeed", defaultValue);
    public static void SaveBreakupSeed(float value) => PlayerPrefs.SetFloat("smp.BreakupSeed", value);
    public static float GetBrushAngleDegrees(float defaultValue) => PlayerPrefs.GetFloat("smp.BrushAngleDegrees", defaultValue);
    public static void SaveBrushAngleDegrees(float value) => PlayerPrefs.SetFloat("smp.BrushAngleDegrees", value);
    public static bool GetBrushAngleEnabled(bool defaultValue) => GetBool("smp.BrushAngleEnabled", defaultValue);
    public static void SaveBrushAngleEnabled(bool value) => SetBool("smp.BrushAngleEnabled", value);
    public static bool GetBrushFollowStroke(bool defaultValue) => GetBool("smp.BrushFollowStroke", defaultValue);
    public static void SaveBrushFollowStroke(bool value) => SetBool("smp.BrushFollowStroke", value);
    public static float GetBrushHardness(float defaultValue) => PlayerPrefs.GetFloat("smp.BrushHardness", defaultValue);
    public static void SaveBrushHardness(float value) => PlayerPrefs.SetFloat("smp.BrushHardness", value);
    public static float GetBrushOpacity(float defaultValue) => PlayerPrefs.GetFloat("smp.BrushOpacity", defaultValue);
    public static void SaveBrushOpacity(float value) => PlayerPrefs.SetFloat("smp.BrushOpacity", value);
    /// <summary>
    /// Int settings like this hold a number whose meaning the caller decides. If it is a position
    /// in a list of options, reordering that list changes what already saved values select.
    /// </summary>
    public static int GetBrushOrientation(int defaultValue) => PlayerPrefs.GetInt("smp.BrushOrientation", defaultValue);
    public static void SaveBrushOrientation(int value) => PlayerPrefs.SetInt("smp.BrushOrientation", value);
    /// <summary>
    /// String settings return the caller's default only while the key is absent. A saved "" comes
    /// back as "", not as the default.
    /// </summary>
    public static string GetBrushPreset(string defaultValue) => PlayerPrefs.GetString("smp.BrushPreset", defaultValue);
    public static void SaveBrushPreset(string value) => PlayerPrefs.SetString("smp.BrushPreset", value);
    public static float GetBrushRadius(float defaultValue) => PlayerPrefs.GetFloat("smp.BrushRadius", defaultValue);
    public static void SaveBrushRadius(float value) => PlayerPrefs.SetFloat("smp.BrushRadius", value);
    public static bool GetBrushRandomOffset(bool defaultValue) => GetBool("smp.BrushRandomOffset", defaultValue);
    public static void SaveBrushRandomOffset(bool value) => SetBool("smp.BrushRandomOffset", value);
    public static bool GetBrushReticle(bool defaultValue) => GetBool("smp.BrushReticle", defaultValue);
    public static void SaveBrushReticle(bool value) => SetBool("smp.BrushReticle", value);
    public static float GetBrushRotationJitter(float defaultValue) => PlayerPrefs.GetFloat("smp.BrushRotationJitter", defaultValue);
    public static void SaveBrushRotationJitter(float value) => PlayerPrefs.SetFloat("smp.BrushRotationJitter", value);
    public static bool GetBrushStickToSurface(bool defaultValue) => GetBool("smp.BrushStickToSurface", defaultValue);
    public static void SaveBrushStickToSurface(bool value) => SetBool("smp.BrushStickToSurface", value);
    public static bool GetBrushTileAnchorToModel(bool defaultValue) => GetBool("smp.BrushTileAnchorToModel", defaultValue);
    public static void SaveBrushTileAnchorToModel(bool value) => SetBool("smp.BrushTileAnchorToModel", value);
    public static float GetBrushTileSize(float defaultValue) => PlayerPrefs.GetFloat("smp.BrushTileSize", defaultValue);
    public static void SaveBrushTileSize(float value) => PlayerPrefs.SetFloat("smp.BrushTileSize", value);
    public static bool GetBrushTiling(bool defaultValue) => GetBool("smp.BrushTiling", defaultValue);
    public static void SaveBrushTiling(bool value) => SetBool("smp.BrushTiling", value);
    public static float GetBrushWrapping(float defaultValue) => PlayerPrefs.GetFloat("smp.BrushWrapping", defaultValue);
    public static void SaveBrushWrapping(float value) => PlayerPrefs.SetFloat("smp.BrushWrapping", value);
    public static bool GetClayTrueBlack(bool defaultValue) => GetBool("smp.ClayTrueBlack", defaultValue);
    public static void SaveClayTrueBlack(bool value) => SetBool("smp.ClayTrueBlack", value);
    public static float GetClickDragThreshold(float defaultValue) => PlayerPrefs.GetFloat("smp.ClickDragThreshold", defaultValue);
    public static void SaveClickDragThreshold(float value) => PlayerPrefs.SetFloat("smp.ClickDragThreshold", value);
    /// <summary>
    /// Returns "" until saved. The path is stored as given, with no check that the folder exists.
    /// </summary>
    public static string GetContentDirectory() => PlayerPrefs.GetString("smp.ContentDirectory", "");
    public static void SaveContentDirectory(string value) => PlayerPrefs.SetString("smp.ContentDirectory", value);
    public static bool GetDepthPaintEnabled(bool defaultValue) => GetBool("smp.DepthPaintEnabled", defaultValue);
    public static void SaveDepthPaintEnabled(bool value) => SetBool("smp.DepthPaintEnabled", value);
    public static float GetDepthPaintRadii(float defaultValue) => PlayerPrefs.GetFloat("smp.DepthPaintRadii", defaultValue);
    public static void SaveDepthPaintRadii(float value) => PlayerPrefs.SetFloat("smp.DepthPaintRadii", value);
    public static float GetDirtAmount(float defaultValue) => PlayerPrefs.GetFloat("smp.DirtAmount", defaultValue);
    public static void SaveDirtAmount(float value) => PlayerPrefs.SetFloat("smp.DirtAmount", value);
    /// <summary>
    /// Colours are stored as text and come back rounded to 8 bits per channel; see SetColor.
    /// </summary>
    public static Color GetDirtColor(Color defaultValue) => GetColor("smp.DirtColor", defaultValue);
    public static void SaveDirtColor(Color value) => SetColor("smp.DirtColor", value);
    public static float GetDirtEdgeAngle(float defaultValue) => PlayerPrefs.GetFloat("smp.DirtEdgeAngle", defaultValue);
    public static void SaveDirtEdgeAngle(float value) => PlayerPrefs.SetFloat("smp.DirtEdgeAngle", value);
    public static float GetDirtGrain(float defaultValue) => PlayerPrefs.GetFloat("smp.DirtGrain", defaultValue);
    public static void SaveDirtGrain(float value) => PlayerPrefs.SetFloat("smp.DirtGrain", value);
    public static float GetDirtGrunge(float defaultValue) => PlayerPrefs.GetFloat("smp.DirtGrunge", defaultValue);
    public static void SaveDirtGrunge(float value) => PlayerPrefs.SetFloat("smp.DirtGrunge", value);
    public static float GetDirtReach(float defaultValue) => PlayerPrefs.GetFloat("smp.DirtReach", defaultValue);
    public static void SaveDirtReach(float value) => PlayerPrefs.SetFloat("smp.DirtReach", value);
    public static float GetDirtTightness(float defaultValue) => PlayerPrefs.GetFloat("smp.DirtTightness", defaultValue);
    public static void SaveDirtTightness(float value) => PlayerPrefs.SetFloat("smp.DirtTightness", value);
    public static bool GetDockLabels(bool defaultValue) => GetBool("smp.DockLabels", defaultValue);
    public static void SaveDockLabels(bool value) => SetBool("smp.DockLabels", value);
    public static float GetDodgeBurnExposure(float defaultValue) => PlayerPrefs.GetFloat("smp.DodgeBurnExposure", defaultValue);
    public static void SaveDodgeBurnExposure(float value) => PlayerPrefs.SetFloat("smp.DodgeBurnExposure", value);
    public static float GetDodgeBurnFalloff(float defaultValue) => PlayerPrefs.GetFloat("smp.DodgeBurnFalloff", defaultValue);
    public static void SaveDodgeBurnFalloff(float value) => PlayerPrefs.SetFloat("smp.DodgeBurnFalloff", value);
    public static bool GetDodgeBurnIsBurn(bool defaultValue) => GetBool("smp.DodgeBurnIsBurn", defaultValue);
    public static void SaveDodgeBurnIsBurn(bool value) => SetBool("smp.DodgeBurnIsBurn", value);
    public static int GetDodgeBurnRange(int defaultValue) => PlayerPrefs.GetInt("smp.DodgeBurnRange", defaultValue);
    public static void SaveDodgeBurnRange(int value) => PlayerPrefs.SetInt("smp.DodgeBurnRange", value);
    public static float GetEdgeWearAngle(float defaultValue) => PlayerPrefs.GetFloat("smp.EdgeWearAngle", defaultValue);
    public static void SaveEdgeWearAngle(float value) => PlayerPrefs.SetFloat("smp.EdgeWearAngle", value);
    public static float GetEdgeWearStrength(float defaultValue) => PlayerPrefs.GetFloat("smp.EdgeWearStrength", defaultValue);
    public static void SaveEdgeWearStrength(float value) => PlayerPrefs.SetFloat("smp.EdgeWearStrength", value);
    public static float GetEdgeWearWeld(float defaultValue) => PlayerPrefs.GetFloat("smp.EdgeWearWeld", defaultValue);
    public static void SaveEdgeWearWeld(float value) => PlayerPrefs.SetFloat("smp.EdgeWearWeld", value);
    public static float GetEdgeWearWidth(float defaultValue) => PlayerPrefs.GetFloat("smp.EdgeWearWidth", defaultValue);
    public static void SaveEdgeWearWidth(float value) => PlayerPrefs.SetFloat("smp.EdgeWearWidth", value);
    public static bool GetEraserLassoMode(bool defaultValue) => GetBool("smp.EraserLassoMode", defaultValue);
    public static void SaveEraserLassoMode(bool value) => SetBool("smp.EraserLassoMode", value);
    /// <summary>
    /// Returns "" until saved, like the other folder settings.
    /// </summary>
    public static string GetExportModelsFolder() => PlayerPrefs.GetString("smp.ExportModelsFolder", "");
    public static void SaveExportModelsFolder(string value) => PlayerPrefs.SetString("smp.ExportModelsFolder", value);
    public static int GetExportNaming(int defaultValue) => PlayerPrefs.GetInt("smp.ExportNaming", defaultValue);
    public static void SaveExportNaming(int value) => PlayerPrefs.SetInt("smp.ExportNaming", value);
    public static bool GetExportSharedTexture(bool defaultValue) => GetBool("smp.ExportSharedTexture", defaultValue);
    public static void SaveExportSharedTexture(bool value) => SetBool("smp.ExportSharedTexture", value);
    public static string GetExportTexturesFolder() => PlayerPrefs.GetString("smp.ExportTexturesFolder", "");
    public static void SaveExportTexturesFolder(string value) => PlayerPrefs.SetString("smp.ExportTexturesFolder", value);
    public static string GetExportWindowFolder() => PlayerPrefs.GetString("smp.ExportWindowFolder", "");
    public static void SaveExportWindowFolder(string value) => PlayerPrefs.SetString("smp.ExportWindowFolder", value);
    public static bool GetEyedropperAverage(bool defaultValue) => GetBool("smp.EyedropperAverage", defaultValue);
    public static void SaveEyedropperAverage(bool value) => SetBool("smp.EyedropperAverage", value);
    public static string GetFabImportFolder() => PlayerPrefs.GetString("smp.FabImportFolder", "");
    public static void SaveFabImportFolder(string value) => PlayerPrefs.SetString("smp.FabImportFolder", value);
    public static bool GetFbxExportSceneRig(bool defaultValue) => GetBool("smp.FbxExportSceneRig", defaultValue);
    public static void SaveFbxExportSceneRig(bool value) => SetBool("smp.FbxExportSceneRig", value);
    public static float GetGlowAmount(float defaultValue) => PlayerPrefs.GetFloat("smp.GlowAmount", defaultValue);
    public static void SaveGlowAmount(float value) => PlayerPrefs.SetFloat("smp.GlowAmount", value);
    public static float GetGlowFalloff(float defaultValue) => PlayerPrefs.GetFloat("smp.GlowFalloff", defaultValue);
    public static void SaveGlowFalloff(float value) => PlayerPrefs.SetFloat("smp.GlowFalloff", value);
    public static float GetGlowIntensity(float defaultValue) => PlayerPrefs.GetFloat("smp.GlowIntensity", defaultValue);
    public static void SaveGlowIntensity(float value) => PlayerPrefs.SetFloat("smp.GlowIntensity", value);
    public static Color GetGradientEnd(Color defaultValue) => GetColor("smp.GradientEnd", defaultValue);
    public static void SaveGradientEnd(Color value) => SetColor("smp.GradientEnd", value);
    public static int GetGradientFillMode(int defaultValue) => PlayerPrefs.GetInt("smp.GradientFillMode", defaultValue);
    public static void SaveGradientFillMode(int value) => PlayerPrefs.SetInt("smp.GradientFillMode", value);
    public static bool GetGradientOn(bool defaultValue) => GetBool("smp.GradientOn", defaultValue);
    public static void SaveGradientOn(bool value) => SetBool("smp.GradientOn", value);
    public static Color GetGradientStart(Color defaultValue) => GetColor("smp.GradientStart", defaultValue);
    public static void SaveGradientStart(Color value) => SetColor("smp.GradientStart", value);
    public static float GetGrassDensity(float defaultValue) => PlayerPrefs.GetFloat("smp.GrassDensity", defaultValue);
    public static void SaveGrassDensity(float value) => PlayerPrefs.SetFloat("smp.GrassDensity", value);
    public static bool GetGrassExportAlphaHard(bool defaultValue) => GetBool("smp.GrassExportAlphaHard", defaultValue);
    public static void SaveGrassExportAlphaHard(bool value) => SetBool("smp.GrassExportAlphaHard", value);
    public static int GetGrassExportEngine(int defaultValue) => PlayerPrefs.GetInt("smp.GrassExportEngine", defaultValue);
    public static void SaveGrassExportEngine(int value) => PlayerPrefs.SetInt("smp.GrassExportEngine", value);
    public static int GetGrassExportMaps(int defaultValue) => PlayerPrefs.GetInt("smp.GrassExportMaps", defaultValue);
    public static void SaveGrassExportMaps(int value) => PlayerPrefs.SetInt("smp.GrassExportMaps", value);
    public static float GetGrassHeightVariation(float defaultValue) => PlayerPrefs.GetFloat("smp.GrassHeightVariation", defaultValue);
    public static void SaveGrassHeightVariation(float value) => PlayerPrefs.SetFloat("smp.GrassHeightVariation", value);
    public static int GetGrassLayoutIndex(int defaultValue) => PlayerPrefs.GetInt("smp.GrassLayoutIndex", defaultValue);
    public static void SaveGrassLayoutIndex(int value) => PlayerPrefs.SetInt("smp.GrassLayoutIndex", value);
    public static float GetGrassWidthVariation(float defaultValue) => PlayerPrefs.GetFloat("smp.GrassWidthVariation", defaultValue);
    public static void SaveGrassWidthVariation(float value) => PlayerPrefs.SetFloat("smp.GrassWidthVariation", value);
    public static float GetGrassWind(float defaultValue) => PlayerPrefs.GetFloat("smp.GrassWind", defaultValue);
    public static void SaveGrassWind(float value) => PlayerPrefs.SetFloat("smp.GrassWind", value);
    public static float GetGrimeAmount(float defaultValue) => PlayerPrefs.GetFloat("smp.GrimeAmount", defaultValue);
    public static void SaveGrimeAmount(float value) => PlayerPrefs.SetFloat("smp.GrimeAmount", value);
    public static float GetGrimeSharpness(float defaultValue) => PlayerPrefs.GetFloat("smp.GrimeSharpness", defaultValue);
    public static void SaveGrimeSharpness(float value) => PlayerPrefs.SetFloat("smp.GrimeSharpness", value);
    public static float GetGrimeSoftness(float defaultValue) => PlayerPrefs.GetFloat("smp.GrimeSoftness", defaultValue);
    public static void SaveGrimeSoftness(float value) => PlayerPrefs.SetFloat("smp.GrimeSoftness", value);
    public static bool GetGuidesVisible(bool defaultValue) => GetBool("smp.GuidesVisible", defaultValue);
    public static void SaveGuidesVisible(bool value) => SetBool("smp.GuidesVisible", value);
    public static float GetHPBakeCage(float defaultValue) => PlayerPrefs.GetFloat("smp.HPBakeCage", defaultValue);
    public static void SaveHPBakeCage(float value) => PlayerPrefs.SetFloat("smp.HPBakeCage", value);
    public static bool GetHPBakeFlipGreen(bool defaultValue) => GetBool("smp.HPBakeFlipGreen", defaultValue);
    public static void SaveHPBakeFlipGreen(bool value) => SetBool("smp.HPBakeFlipGreen", value);
    public static int GetHPBakeResolution(int defaultValue) => PlayerPrefs.GetInt("smp.HPBakeResolution", defaultValue);
    public static void SaveHPBakeResolution(int value) => PlayerPrefs.SetInt("smp.HPBakeResolution", value);
    public static float GetHeadJarArcDegrees(float defaultValue) => PlayerPrefs.GetFloat("smp.HeadJarArcDegrees", defaultValue);
    public static void SaveHeadJarArcDegrees(float value) => PlayerPrefs.SetFloat("smp.HeadJarArcDegrees", value);
    public static bool GetHeadJarBacklight(bool defaultValue) => GetBool("smp.HeadJarBacklight", defaultValue);
    public static void SaveHeadJarBacklight(bool value) => SetBool("smp.HeadJarBacklight", value);
    public static bool GetHeadJarCutout(bool defaultValue) => GetBool("smp.HeadJarCutout", defaultValue);
    public static void SaveHeadJarCutout(bool value) => SetBool("smp.HeadJarCutout", value);
    public static float GetHeadJarDiameterMm(float defaultValue) => PlayerPrefs.GetFloat("smp.HeadJarDiameterMm", defaultValue);
    public static void SaveHeadJarDiameterMm(float value) => PlayerPrefs.SetFloat("smp.HeadJarDiameterMm", value);
    public static int GetHeadJarDpi(int defaultValue) => PlayerPrefs.GetInt("smp.HeadJarDpi", defaultValue);
    public static void SaveHeadJarDpi(int value) => PlayerPrefs.SetInt("smp.HeadJarDpi", value);
    public static float GetHeadJarHeightMm(float defaultValue) => PlayerPrefs.GetFloat("smp.HeadJarHeightMm", defaultValue);
    public static void SaveHeadJarHeightMm(float value) => PlayerPrefs.SetFloat("smp.HeadJarHeightMm", value);
    public static bool GetHeadJarInches(bool defaultValue) => GetBool("smp.HeadJarInches", defaultValue);
    public static void SaveHeadJarInches(bool value) => SetBool("smp.HeadJarInches", value);
    public static bool GetHeadJarMirror(bool defaultValue) => GetBool("smp.HeadJarMirror", defaultValue);
    public static void SaveHeadJarMirror(bool value) => SetBool("smp.HeadJarMirror", value);
    public static string GetHeadJarPaper(string defaultValue) => PlayerPrefs.GetString("smp.HeadJarPaper", defaultValue);
    public static void SaveHeadJarPaper(string value) => PlayerPrefs.SetString("smp.HeadJarPaper", value);
    public static string GetHeadJarPreset(string defaultValue) => PlayerPrefs.GetString("smp.HeadJarPreset", defaultValue);
    public static void SaveHeadJarPreset(string value) => PlayerPrefs.SetString("smp.HeadJarPreset", value);
    public static string GetHeadJarTab(string defaultValue) => PlayerPrefs.GetString("smp.HeadJarTab", defaultValue);
    public static void SaveHeadJarTab(string value) => PlayerPrefs.SetString("smp.HeadJarTab", value);
    public static bool GetHeadJarWallOptics(bool defaultValue) => GetBool("smp.HeadJarWallOptics", defaultValue);
    public static void SaveHeadJarWallOptics(bool value) => SetBool("smp.HeadJarWallOptics", value);
    public static bool GetHoverInfoVerbose(bool defaultValue) => GetBool("smp.HoverInfoVerbose", defaultValue);
    public static void SaveHoverInfoVerbose(bool value) => SetBool("smp.HoverInfoVerbose", value);
    public static float GetIdealTexelTarget(float defaultValue) => PlayerPrefs.GetFloat("smp.IdealTexelTarget", defaultValue);
    public static void SaveIdealTexelTarget(float value) => PlayerPrefs.SetFloat("smp.IdealTexelTarget", value);
    public static bool GetImperialUnits(bool defaultValue) => GetBool("smp.ImperialUnits", defaultValue);
    public static void SaveImperialUnits(bool value) => SetBool("smp.ImperialUnits", value);
    public static bool GetImportPbrMaps(bool defaultValue) => GetBool("smp.ImportPbrMaps", defaultValue);
    public static void SaveImportPbrMaps(bool value) => SetBool("smp.ImportPbrMaps", value);
    public static bool GetImportSilhouette(bool defaultValue) => GetBool("smp.ImportSilhouette", defaultValue);
    public static void SaveImportSilhouette(bool value) => SetBool("smp.ImportSilhouette", value);
    public static string GetLibraryRoot() => PlayerPrefs.GetString("smp.LibraryRoot", "");
    public static void SaveLibraryRoot(string value) => PlayerPrefs.SetString("smp.LibraryRoot", value);
    public static float GetLineDensity(float defaultValue) => PlayerPrefs.GetFloat("smp.LineDensity", defaultValue);
    public static void SaveLineDensity(float value) => PlayerPrefs.SetFloat("smp.LineDensity", value);
    public static int GetMeasureExportFormat(int defaultValue) => PlayerPrefs.GetInt("smp.MeasureExportFormat", defaultValue);
    public static void SaveMeasureExportFormat(int value) => PlayerPrefs.SetInt("smp.MeasureExportFormat", value);
    /// <summary>
    /// The default here is fixed at false rather than passed in, so every caller agrees until the
    /// user changes it.
    /// </summary>
    public static bool GetMirrorSampleAllLayers() => GetBool("smp.MirrorSampleAllLayers", false);
    public static void SaveMirrorSampleAllLayers(bool value) => SetBool("smp.MirrorSampleAllLayers", value);
    public static bool GetModelWatch(bool defaultValue) => GetBool("smp.ModelWatch", defaultValue);
    public static void SaveModelWatch(bool value) => SetBool("smp.ModelWatch", value);
    public static string GetModelsFolder() => PlayerPrefs.GetString("smp.ModelsFolder", "");
    public static void SaveModelsFolder(string value) => PlayerPrefs.SetString("smp.ModelsFolder", value);
    public static float GetNormalStrength(float defaultValue) => PlayerPrefs.GetFloat("smp.NormalStrength", defaultValue);
    public static void SaveNormalStrength(float value) => PlayerPrefs.SetFloat("smp.NormalStrength", value);
    public static bool GetOnlineAllParts(bool defaultValue) => GetBool("smp.OnlineAllParts", defaultValue);
    public static void SaveOnlineAllParts(bool value) => SetBool("smp.OnlineAllParts", value);
    public static bool GetOnlineAutoTileSize(bool defaultValue) => GetBool("smp.OnlineAutoTileSize", defaultValue);
    public static void SaveOnlineAutoTileSize(bool value) => SetBool("smp.OnlineAutoTileSize", value);
    public static bool GetOnlineCredits(bool defaultValue) => GetBool("smp.OnlineCredits", defaultValue);
    public static void SaveOnlineCredits(bool value) => SetBool("smp.OnlineCredits", value);
    public static bool GetOnlineMaterialsEnabled(bool defaultValue) => GetBool("smp.OnlineMaterialsEnabled", defaultValue);
    public static void SaveOnlineMaterialsEnabled(bool value) => SetBool("smp.OnlineMaterialsEnabled", value);
    public static string GetOnlineProvider(string defaultValue) => PlayerPrefs.GetString("smp.OnlineProvider", defaultValue);
    public static void SaveOnlineProvider(string value) => PlayerPrefs.SetString("smp.OnlineProvider", value);
    public static string GetOnlineRes(string defaultValue) => PlayerPrefs.GetString("smp.OnlineRes", defaultValue);
    public static void SaveOnlineRes(string value) => PlayerPrefs.SetString("smp.OnlineRes", value);
    public static float GetOnlineTileSize(float defaultValue) => PlayerPrefs.GetFloat("smp.OnlineTileSize", defaultValue);
    public static void SaveOnlineTileSize(float value) => PlayerPrefs.SetFloat("smp.OnlineTileSize", value);
    public static bool GetOriginAxes(bool defaultValue) => GetBool("smp.OriginAxes", defaultValue);
    public static void SaveOriginAxes(bool value) => SetBool("smp.OriginAxes", value);
    public static bool GetOriginGrid(bool defaultValue) => GetBool("smp.OriginGrid", defaultValue);
    public static void SaveOriginGrid(bool value) => SetBool("smp.OriginGrid", value);
    public static string GetPaintPickerBrand(string defaultValue) => PlayerPrefs.GetString("smp.PaintPickerBrand", defaultValue);
    public static void SavePaintPickerBrand(string value) => PlayerPrefs.SetString("smp.PaintPickerBrand", value);
    public static string GetPaintPickerLine(string defaultValue) => PlayerPrefs.GetString("smp.PaintPickerLine", defaultValue);
    public static void SavePaintPickerLine(string value) => PlayerPrefs.SetString("smp.PaintPickerLine", value);
    public static float GetPaintPickerMatchHeight(float defaultValue) => PlayerPrefs.GetFloat("smp.PaintPickerMatchHeight", defaultValue);
    public static void SavePaintPickerMatchHeight(float value) => PlayerPrefs.SetFloat("smp.PaintPickerMatchHeight", value);
    public static string GetPaletteLabLayout(string defaultValue) => PlayerPrefs.GetString("smp.PaletteLabLayout", defaultValue);
    public static void SavePaletteLabLayout(string value) => PlayerPrefs.SetString("smp.PaletteLabLayout", value);
    public static int GetPaletteLabSeed(int defaultValue) => PlayerPrefs.GetInt("smp.PaletteLabSeed", defaultValue);
    public static void SavePaletteLabSeed(int value) => PlayerPrefs.SetInt("smp.PaletteLabSeed", value);
    public static float GetPaletteLabSpread(float defaultValue) => PlayerPrefs.GetFloat("smp.PaletteLabSpread", defaultValue);
    public static void SavePaletteLabSpread(float value) => PlayerPrefs.SetFloat("smp.PaletteLabSpread", value);
    public static bool GetPenDevice(bool defaultValue) => GetBool("smp.PenDevice", defaultValue);
    public static void SavePenDevice(bool value) => SetBool("smp.PenDevice", value);
    public static float GetPenDragDeadZone(float defaultValue) => PlayerPrefs.GetFloat("smp.PenDragDeadZone", defaultValue);
    public static void SavePenDragDeadZone(float value) => PlayerPrefs.SetFloat("smp.PenDragDeadZone", value);
    public static float GetPenFullAt(float defaultValue) => PlayerPrefs.GetFloat("smp.PenFullAt", defaultValue);
    public static void SavePenFullAt(float value) => PlayerPrefs.SetFloat("smp.PenFullAt", value);
    public static float GetPenGamma(float defaultValue) => PlayerPrefs.GetFloat("smp.PenGamma", defaultValue);
    public static void SavePenGamma(float value) => PlayerPrefs.SetFloat("smp.PenGamma", value);
    public static float GetPenMinSize(float defaultValue) => PlayerPrefs.GetFloat("smp.PenMinSize", defaultValue);
    public static void SavePenMinSize(float value) => PlayerPrefs.SetFloat("smp.PenMinSize", value);
    public static bool GetPenPressure(bool defaultValue) => GetBool("smp.PenPressure", defaultValue);
    public static void SavePenPressure(bool value) => SetBool("smp.PenPressure", value);
    public static bool GetPenPressureDebug(bool defaultValue) => GetBool("smp.PenPressureDebug", defaultValue);
    public static void SavePenPressureDebug(bool value) => SetBool("smp.PenPressureDebug", value);
    public static float GetPenSmoothing(float defaultValue) => PlayerPrefs.GetFloat("smp.PenSmoothing", defaultValue);
    public static void SavePenSmoothing(float value) => PlayerPrefs.SetFloat("smp.PenSmoothing", value);
    public static bool GetPenStylusReticle(bool defaultValue) => GetBool("smp.PenStylusReticle", defaultValue);
    public static void SavePenStylusReticle(bool value) => SetBool("smp.PenStylusReticle", value);
    public static float GetPenThreshold(float defaultValue) => PlayerPrefs.GetFloat("smp.PenThreshold", defaultValue);
    public static void SavePenThreshold(float value) => PlayerPrefs.SetFloat("smp.PenThreshold", value);
    public static int GetPhotoMaterialTiles(int defaultValue) => PlayerPrefs.GetInt("smp.PhotoMaterialTiles", defaultValue);
    public static void SavePhotoMaterialTiles(int value) => PlayerPrefs.SetInt("smp.PhotoMaterialTiles", value);
    public static bool GetPlainScrollZooms(bool defaultValue) => GetBool("smp.PlainScrollZooms", defaultValue);
    public static void SavePlainScrollZooms(bool value) => SetBool("smp.PlainScrollZooms", value);
    public static string GetProjectFolder() => PlayerPrefs.GetString("smp.ProjectFolder", "");
    public static void SaveProjectFolder(string value) => PlayerPrefs.SetString("smp.ProjectFolder", value);
    public static bool GetQuickTextureDetail(bool defaultValue) => GetBool("smp.QuickTextureDetail", defaultValue);
    public static void SaveQuickTextureDetail(bool value) => SetBool("smp.QuickTextureDetail", value);
    public static bool GetQuickTextureMatchScale(bool defaultValue) => GetBool("smp.QuickTextureMatchScale", defaultValue);
    public static void SaveQuickTextureMatchScale(bool value) => SetBool("smp.QuickTextureMatchScale", value);
    public static bool GetQuickTextureTile(bool defaultValue) => GetBool("smp.QuickTextureTile", defaultValue);
    public static void SaveQuickTextureTile(bool value) => SetBool("smp.QuickTextureTile", value);
    public static int GetRegionApplyMode(int defaultValue) => PlayerPrefs.GetInt("smp.RegionApplyMode", defaultValue);
    public static void SaveRegionApplyMode(int value) => PlayerPrefs.SetInt("smp.RegionApplyMode", value);
    public static int GetRegionShapeMode(int defaultValue) => PlayerPrefs.GetInt("smp.RegionShapeMode", defaultValue);
    public static void SaveRegionShapeMode(int value) => PlayerPrefs.SetInt("smp.RegionShapeMode", value);
    public static float GetSandAngleRange(float defaultValue) => PlayerPrefs.GetFloat("smp.SandAngleRange", defaultValue);
    public static void SaveSandAngleRange(float value) => PlayerPrefs.SetFloat("smp.SandAngleRange", value);
    public static float GetSandBlobCorner(float defaultValue) => PlayerPrefs.GetFloat("smp.SandBlobCorner", defaultValue);
    public static void SaveSandBlobCorner(float value) => PlayerPrefs.SetFloat("smp.SandBlobCorner", value);
    public static float GetSandBlobbiness(float defaultValue) => PlayerPrefs.GetFloat("smp.SandBlobbiness", defaultValue);
    public static void SaveSandBlobbiness(float value) => PlayerPrefs.SetFloat("smp.SandBlobbiness", value);
    public static float GetSandCornerMultiplier(float defaultValue) => PlayerPrefs.GetFloat("smp.SandCornerMultiplier", defaultValue);
    public static void SaveSandCornerMultiplier(float value) => PlayerPrefs.SetFloat("smp.SandCornerMultiplier", value);
    public static float GetSandEdgeAngle(float defaultValue) => PlayerPrefs.GetFloat("smp.SandEdgeAngle", defaultValue);
    public static void SaveSandEdgeAngle(float value) => PlayerPrefs.SetFloat("smp.SandEdgeAngle", value);
    public static float GetSandEdgeRate(float defaultValue) => PlayerPrefs.GetFloat("smp.SandEdgeRate", defaultValue);
    public static void SaveSandEdgeRate(float value) => PlayerPrefs.SetFloat("smp.SandEdgeRate", value);
    public static float GetSandFlats(float defaultValue) => PlayerPrefs.GetFloat("smp.SandFlats", defaultValue);
    public static void SaveSandFlats(float value) => PlayerPrefs.SetFloat("smp.SandFlats", value);
    public static float GetSandFocus(float defaultValue) => PlayerPrefs.GetFloat("smp.SandFocus", defaultValue);
    public static void SaveSandFocus(float value) => PlayerPrefs.SetFloat("smp.SandFocus", value);
    public static float GetSandGrain(float defaultValue) => PlayerPrefs.GetFloat("smp.SandGrain", defaultValue);
    public static void SaveSandGrain(float value) => PlayerPrefs.SetFloat("smp.SandGrain", value);
    public static float GetSandScratch(float defaultValue) => PlayerPrefs.GetFloat("smp.SandScratch", defaultValue);
    public static void SaveSandScratch(float value) => PlayerPrefs.SetFloat("smp.SandScratch", value);
    public static float GetSandSpeed(float defaultValue) => PlayerPrefs.GetFloat("smp.SandSpeed", defaultValue);
    public static void SaveSandSpeed(float value) => PlayerPrefs.SetFloat("smp.SandSpeed", value);
    public static float GetSandThickness(float defaultValue) => PlayerPrefs.GetFloat("smp.SandThickness", defaultValue);
    public static void SaveSandThickness(float value) => PlayerPrefs.SetFloat("smp.SandThickness", value);
    public static int GetScreenshotAspect(int defaultValue) => PlayerPrefs.GetInt("smp.ScreenshotAspect", defaultValue);
    public static void SaveScreenshotAspect(int value) => PlayerPrefs.SetInt("smp.ScreenshotAspect", value);
    public static int GetScreenshotBackground(int defaultValue) => PlayerPrefs.GetInt("smp.ScreenshotBackground", defaultValue);
    public static void SaveScreenshotBackground(int value) => PlayerPrefs.SetInt("smp.ScreenshotBackground", value);
    public static int GetScreenshotMode(int defaultValue) => PlayerPrefs.GetInt("smp.ScreenshotMode", defaultValue);
    public static void SaveScreenshotMode(int value) => PlayerPrefs.SetInt("smp.ScreenshotMode", value);
    public static int GetScreenshotWidth(int defaultValue) => PlayerPrefs.GetInt("smp.ScreenshotWidth", defaultValue);
    public static void SaveScreenshotWidth(int value) => PlayerPrefs.SetInt("smp.ScreenshotWidth", value);
    /// <summary>
    /// The default of 4 lives here rather than at the call sites, so every caller gets the same
    /// size until one is saved.
    /// </summary>
    public static int GetSeamFixSize() => PlayerPrefs.GetInt("smp.SeamFixSize", 4);
    public static void SaveSeamFixSize(int value) => PlayerPrefs.SetInt("smp.SeamFixSize", value);
    public static int GetSeedFillMode(int defaultValue) => PlayerPrefs.GetInt("smp.SeedFillMode", defaultValue);
    public static void SaveSeedFillMode(int value) => PlayerPrefs.SetInt("smp.SeedFillMode", value);
    public static int GetSeedFillOver(int defaultValue) => PlayerPrefs.GetInt("smp.SeedFillOver", defaultValue);
    public static void SaveSeedFillOver(int value) => PlayerPrefs.SetInt("smp.SeedFillOver", value);
    public static float GetSeedFillTolerance(float defaultValue) => PlayerPrefs.GetFloat("smp.SeedFillTolerance", defaultValue);
    public static void SaveSeedFillTolerance(float value) => PlayerPrefs.SetFloat("smp.SeedFillTolerance", value);
    public static float GetSharpenAmount(float defaultValue) => PlayerPrefs.GetFloat("smp.SharpenAmount", defaultValue);
    public static void SaveSharpenAmount(float value) => PlayerPrefs.SetFloat("smp.SharpenAmount", value);
    public static float GetSharpenFalloff(float defaultValue) => PlayerPrefs.GetFloat("smp.SharpenFalloff", defaultValue);
    public static void SaveSharpenFalloff(float value) => PlayerPrefs.SetFloat("smp.SharpenFalloff", value);
    public static float GetSidebarWidth(float defaultValue) => PlayerPrefs.GetFloat("smp.SidebarWidth", defaultValue);
    public static void SaveSidebarWidth(float value) => PlayerPrefs.SetFloat("smp.SidebarWidth", value);
    public static int GetSkyboxAspectIndex(int defaultValue) => PlayerPrefs.GetInt("smp.SkyboxAspectIndex", defaultValue);
    public static void SaveSkyboxAspectIndex(int value) => PlayerPrefs.SetInt("smp.SkyboxAspectIndex", value);
    /// <summary>
    /// This key breaks the "smp." + name pattern with a lowercase, dotted form. Presets already
    /// saved sit under it, so renaming it to match the others would lose every saved preset.
    /// </summary>
    public static int GetSkyboxPreset(int defaultValue) => PlayerPrefs.GetInt("smp.skybox.preset", defaultValue);
    public static void SaveSkyboxPreset(int value) => PlayerPrefs.SetInt("smp.skybox.preset", value);
    public static bool GetSkyboxVertical(bool defaultValue) => GetBool("smp.SkyboxVertical", defaultValue);
    public static void SaveSkyboxVertical(bool value) => SetBool("smp.SkyboxVertical", value);
    public static bool GetSkyboxViewGuide(bool defaultValue) => GetBool("smp.SkyboxViewGuide", defaultValue);
    public static void SaveSkyboxViewGuide(bool value) => SetBool("smp.SkyboxViewGuide", value);
    public static float GetSkyboxZoomFov(float defaultValue) => PlayerPrefs.GetFloat("smp.SkyboxZoomFov", defaultValue);
    public static void SaveSkyboxZoomFov(float value) => PlayerPrefs.SetFloat("smp.SkyboxZoomFov", value);
    public static float GetSmartWearAmount(float defaultValue) => PlayerPrefs.GetFloat("smp.SmartWearAmount", defaultValue);
    public static void SaveSmartWearAmount(float value) => PlayerPrefs.SetFloat("smp.SmartWearAmount", value);
    public static float GetSmartWearCorners(float defaultValue) => PlayerPrefs.GetFloat("smp.SmartWearCorners", defaultValue);
    public static void SaveSmartWearCorners(float value) => PlayerPrefs.SetFloat("smp.SmartWearCorners", value);
    public static float GetSmartWearExposure(float defaultValue) => PlayerPrefs.GetFloat("smp.SmartWearExposure", defaultValue);
    public static void SaveSmartWearExposure(float value) => PlayerPrefs.SetFloat("smp.SmartWearExposure", value);
    public static float GetSmartWearModelHeight(float defaultValue) => PlayerPrefs.GetFloat("smp.SmartWearModelHeight", defaultValue);
    public static void SaveSmartWearModelHeight(float value) => PlayerPrefs.SetFloat("smp.SmartWearModelHeight", value);
    public static int GetSmartWearResolution(int defaultValue) => PlayerPrefs.GetInt("smp.SmartWearResolution", defaultValue);
    public static void SaveSmartWearResolution(int value) => PlayerPrefs.SetInt("smp.SmartWearResolution", value);
    public static float GetSmartWearSharpness(float defaultValue) => PlayerPrefs.GetFloat("smp.SmartWearSharpness", defaultValue);
    public static void SaveSmartWearSharpness(float value) => PlayerPrefs.SetFloat("smp.SmartWearSharpness", value);
    public static float GetSmartWearSoftness(float defaultValue) => PlayerPrefs.GetFloat("smp.SmartWearSoftness", defaultValue);
    public static void SaveSmartWearSoftness(float value) => PlayerPrefs.SetFloat("smp.SmartWearSoftness", value);
    public static float GetSmudgeFalloff(float defaultValue) => PlayerPrefs.GetFloat("smp.SmudgeFalloff", defaultValue);
    public static void SaveSmudgeFalloff(float value) => PlayerPrefs.SetFloat("smp.SmudgeFalloff", value);
    public static float GetSmudgeStrength(float defaultValue) => PlayerPrefs.GetFloat("smp.SmudgeStrength", defaultValue);
    public static void SaveSmudgeStrength(float value) => PlayerPrefs.SetFloat("smp.SmudgeStrength", value);
    public static float GetStreakAmount(float defaultValue) => PlayerPrefs.GetFloat("smp.StreakAmount", defaultValue);
    public static void SaveStreakAmount(float value) => PlayerPrefs.SetFloat("smp.StreakAmount", value);
    public static float GetStreakFalloff(float defaultValue) => PlayerPrefs.GetFloat("smp.StreakFalloff", defaultValue);
    public static void SaveStreakFalloff(float value) => PlayerPrefs.SetFloat("smp.StreakFalloff", value);
    public static float GetStreakMomentum(float defaultValue) => PlayerPrefs.GetFloat("smp.StreakMomentum", defaultValue);
    public static void SaveStreakMomentum(float value) => PlayerPrefs.SetFloat("smp.StreakMomentum", value);
    public static string GetTexturesFolder() => PlayerPrefs.GetString("smp.TexturesFolder", "");
    public static void SaveTexturesFolder(string value) => PlayerPrefs.SetString("smp.TexturesFolder", value);
    public static bool GetTutorialSeen(bool defaultValue) => GetBool("smp.TutorialSeen", defaultValue);
    public static void SaveTutorialSeen(bool value) => SetBool("smp.TutorialSeen", value);
    public static float GetUIScale(float defaultValue) => PlayerPrefs.GetFloat("smp.UIScale", defaultValue);
    public static void SaveUIScale(float value) => PlayerPrefs.SetFloat("smp.UIScale", value);
    public static bool GetUpdateCheckOnStartup(bool defaultValue) => GetBool("smp.UpdateCheckOnStartup", defaultValue);
    public static void SaveUpdateCheckOnStartup(bool value) => SetBool("smp.UpdateCheckOnStartup", value);
    public static string GetWebcamDevice(string defaultValue) => PlayerPrefs.GetString("smp.WebcamDevice", defaultValue);
    public static void SaveWebcamDevice(string value) => PlayerPrefs.SetString("smp.WebcamDevice", value);
    public static bool GetWebcamMirror(bool defaultValue) => GetBool("smp.WebcamMirror", defaultValue);
    public static void SaveWebcamMirror(bool value) => SetBool("smp.WebcamMirror", value);
    public static bool GetWelcomeHidden(bool defaultValue) => GetBool("smp.WelcomeHidden", defaultValue);
    public static void SaveWelcomeHidden(bool value) => SetBool("smp.WelcomeHidden", value);
    public static float GetWheelSpeed(float defaultValue) => PlayerPrefs.GetFloat("smp.WheelSpeed", defaultValue);
    public static void SaveWheelSpeed(float value) => PlayerPrefs.SetFloat("smp.WheelSpeed", value);
    public static bool GetOrthographic(bool defaultValue) => GetBool("smp.Orthographic", defaultValue);
    public static void SaveOrthographic(bool value) => SetBool("smp.Orthographic", value);
    public static int GetPaintResolution(int defaultValue) => PlayerPrefs.GetInt("smp.PaintResolution", defaultValue);
    public static void SavePaintResolution(int value) => PlayerPrefs.SetInt("smp.PaintResolution", value);
    public static bool GetPhotoMeshCutStretched(bool defaultValue) => GetBool("smp.PhotoMeshCutStretched", defaultValue);
    public static void SavePhotoMeshCutStretched(bool value) => SetBool("smp.PhotoMeshCutStretched", value);
    public static int GetSymmetryAxis(int defaultValue) => PlayerPrefs.GetInt("smp.SymmetryAxis", defaultValue);
    public static void SaveSymmetryAxis(int value) => PlayerPrefs.SetInt("smp.SymmetryAxis", value);
    public static bool GetSymmetryEnabled(bool defaultValue) => GetBool("smp.SymmetryEnabled", defaultValue);
    public static void SaveSymmetryEnabled(bool value) => SetBool("smp.SymmetryEnabled", value);
    public static bool GetUVSeamOverlay(bool defaultValue) => GetBool("smp.UVSeamOverlay", defaultValue);
    public static void SaveUVSeamOverlay(bool value) => SetBool("smp.UVSeamOverlay", value);

    /// <summary>Whether a collapsible section named <paramref name="section"/> is open.</summary>
    public static bool GetSectionOpen(string section, bool defaultValue) => GetBool("smp.SectionOpen." + section, defaultValue);
    /// <summary>
    /// The section name becomes part of the key, e.g. section "Brush" is stored as
    /// "smp.SectionOpen.Brush". Renaming a section forgets whether it was open. Two sections with
    /// the same name share one state.
    /// </summary>
    public static void SaveSectionOpen(string section, bool open) => SetBool("smp.SectionOpen." + section, open);

    /// <summary>The folder a file dialog for the purpose (a FolderPurpose as int) last used; "" if none.</summary>
    public static string GetLastUsedFolder(int purpose) => PlayerPrefs.GetString("smp.LastUsedFolder." + purpose, "");
    /// <summary>
    /// The purpose is written in decimal into the key, e.g. purpose 2 becomes
    /// "smp.LastUsedFolder.2". Renumbering FolderPurpose values would hand each purpose the folder
    /// saved for another.
    /// </summary>
    public static void SaveLastUsedFolder(int purpose, string folder) => PlayerPrefs.SetString("smp.LastUsedFolder." + purpose, folder);

    /// <summary>
    /// Read one at a time, each with its own default, but written together by
    /// SaveArtCriticPosition. After the first save, neither default applies.
    /// </summary>
    public static float GetArtCriticX(float defaultValue) => PlayerPrefs.GetFloat("smp.ArtCriticX", defaultValue);
    public static float GetArtCriticY(float defaultValue) => PlayerPrefs.GetFloat("smp.ArtCriticY", defaultValue);

    /// <summary>Remembers the Art Critic window's top-left corner.</summary>
    public static void SaveArtCriticPosition(float left, float top)
    {
        PlayerPrefs.SetFloat("smp.ArtCriticX", left);
        PlayerPrefs.SetFloat("smp.ArtCriticY", top);
    }

    /// <summary>
    /// Read one at a time but written together by SaveDiagnosisKeyPosition, as with the Art Critic
    /// window above.
    /// </summary>
    public static float GetDiagnosisKeyX(float defaultValue) => PlayerPrefs.GetFloat("smp.DiagnosisKeyX", defaultValue);
    public static float GetDiagnosisKeyY(float defaultValue) => PlayerPrefs.GetFloat("smp.DiagnosisKeyY", defaultValue);

    /// <summary>Remembers the diagnosis key window's top-left corner.</summary>
    public static void SaveDiagnosisKeyPosition(float left, float top)
    {
        PlayerPrefs.SetFloat("smp.DiagnosisKeyX", left);
        PlayerPrefs.SetFloat("smp.DiagnosisKeyY", top);
    }

    /// <summary>
    /// Each side has its own default. SaveWebcamCrop writes all four at once, so after the first
    /// save none of these defaults applies.
    /// </summary>
    public static float GetWebcamCropLeft(float defaultValue) => PlayerPrefs.GetFloat("smp.WebcamCropLeft", defaultValue);
    public static float GetWebcamCropRight(float defaultValue) => PlayerPrefs.GetFloat("smp.WebcamCropRight", defaultValue);
    public static float GetWebcamCropTop(float defaultValue) => PlayerPrefs.GetFloat("smp.WebcamCropTop", defaultValue);
    public static float GetWebcamCropBottom(float defaultValue) => PlayerPrefs.GetFloat("smp.WebcamCropBottom", defaultValue);

    /// <summary>Remembers the webcam feed's crop on each side (fractions of the frame).</summary>
    public static void SaveWebcamCrop(float left, float right, float top, float bottom)
    {
        // The parameter order is left, right, top, bottom, not the left, top, right, bottom order
        // of a rect. Callers must pass the sides in this order or the crop is saved swapped.
        PlayerPrefs.SetFloat("smp.WebcamCropLeft", left);
        PlayerPrefs.SetFloat("smp.WebcamCropRight", right);
        PlayerPrefs.SetFloat("smp.WebcamCropTop", top);
        PlayerPrefs.SetFloat("smp.WebcamCropBottom", bottom);
    }

    /// <summary>True once an interface tint has been saved.</summary>
    public static bool HasInterfaceColor() => PlayerPrefs.HasKey("smp.TintHue");
    /// <summary>
    /// HasInterfaceColor tests only the hue key. That stands for all three because
    /// SaveInterfaceColor is the only method in this class that writes any of them, and it writes
    /// all three.
    /// </summary>
    public static float GetTintHue(float defaultValue) => PlayerPrefs.GetFloat("smp.TintHue", defaultValue);
    public static float GetTintSaturation(float defaultValue) => PlayerPrefs.GetFloat("smp.TintSaturation", defaultValue);
    public static float GetTintValue(float defaultValue) => PlayerPrefs.GetFloat("smp.TintValue", defaultValue);

    /// <summary>Saves the interface tint as hue, saturation and value (each 0..1).</summary>
    public static void SaveInterfaceColor(float hue, float saturation, float value)
    {
        PlayerPrefs.SetFloat("smp.TintHue", hue);
        PlayerPrefs.SetFloat("smp.TintSaturation", saturation);
        PlayerPrefs.SetFloat("smp.TintValue", value);
    }

    /// <summary>Send crash reports without asking; set only from the crash prompt.</summary>
    public static bool GetAlwaysSendCrashReports() => GetBool("smp.AlwaysSendCrashReports", false);
    /// <summary>
    /// Like every setter here, this only sets the value in PlayerPrefs. Nothing in this class calls
    /// PlayerPrefs.Save, so the choice reaches disk when Unity next writes preferences, for example
    /// on a normal quit.
    /// </summary>
    public static void SetAlwaysSendCrashReports(bool value) => SetBool("smp.AlwaysSendCrashReports", value);

    /// <summary>
    /// The default is turned into 1 or 0 first, so a missing key gives back the caller's default.
    /// Any nonzero int reads as true. Example: a saved true is the int 1, and an int 5 written
    /// under the same key by other code would also read as true.
    /// </summary>
    private static bool GetBool(string key, bool defaultValue) => PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) != 0;
    private static void SetBool(string key, bool value) => PlayerPrefs.SetInt(key, value ? 1 : 0);

    /// <summary>Colours are kept as "#RRGGBBAA".</summary>
    private static Color GetColor(string key, Color defaultValue)
    {
        Color c;
        // TryParseHtmlString fails both on the "" returned for a missing key and on text it cannot
        // parse. Either way the caller's default is returned.
        return ColorUtility.TryParseHtmlString(PlayerPrefs.GetString(key, ""), out c) ? c : defaultValue;
    }

    /// <summary>
    /// ToHtmlStringRGBA gives no leading "#", and the parse above needs one to read hex, hence the
    /// prefix. Each channel is clamped to 0..1 and rounded to steps of 1/255. Example: Color(1,
    /// 0.5, 0, 1) is saved as "#FF8000FF" and reads back with green 128/255 ≈ 0.502, not 0.5.
    /// </summary>
    private static void SetColor(string key, Color value) => PlayerPrefs.SetString(key, "#" + ColorUtility.ToHtmlStringRGBA(value));
}
