/*
 * Switches the loaded model between its normal look and a clay preview, driven by events from the
 * paint engine, layer manager, app state and skybox controller. Each event leads to Evaluate,
 * which compares DesiredOn with the active flag and calls Apply or Remove only when they differ.
 * Apply installs a generated studio skybox after saving the previous RenderSettings and camera
 * state, rewrites properties on every renderer's shared materials, and enables URP's SSAO feature
 * through reflection; Remove undoes these steps in reverse. Initialize must be called once to hook
 * the events, and OnDestroy unhooks them and frees the generated cubemap and material. A PBR
 * viewport can suspend Auto mode or borrow the environment through YieldEnvironment and
 * ReclaimEnvironment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;

/// <summary>
/// Clay preview: matte neutral shading on the current model, a generated
/// studio cubemap skybox and screen-space ambient occlusion. Pure render
/// state — no paint stroke or layer data is ever recorded or modified.
///
/// Mode Auto: on while a loaded model has no base color texture and the user
/// has no lighting environment of their own active. UI can force the mode
/// either way.
/// </summary>
public class ClayPreviewController : MonoBehaviour
{
    /// <summary>
    /// Auto uses the rule in DesiredOn; ForcedOn still needs a model in the Viewing or Painting
    /// state; ForcedOff keeps clay off whatever the model is.
    /// </summary>
    public enum Mode { Auto, ForcedOn, ForcedOff }

    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public SkyboxBackgroundController skyboxBackground;
    public Camera viewCamera;
    public MaterialSmoothnessReset smoothnessReset;
    public MeshBaseColorReset baseColorReset;
    /// <summary>
    /// Written by SetMode, SuspendForPbr and EndPbrSuspension; the last two use suspendedByPbr to
    /// tell a PBR suspension from a user's ForcedOff.
    /// </summary>
    public Mode mode;
    /// <summary>
    /// Metallic value MakeClay writes in the normal branch; the trueBlack branch writes 0 instead.
    /// </summary>
    public float clayMetallic;
    /// <summary>
    /// Selects the fully matte material branch and the black camera background; Initialize replaces
    /// the inspector value with the stored user preference, using the current value as the default.
    /// </summary>
    public bool trueBlack;
    /// <summary>
    /// The AO values reach the SSAO feature only when AO is switched on or ApplyAoSettings runs;
    /// the setters keep radius at or above 0 and direct lighting strength within 0 to 1.
    /// </summary>
    public float aoRadius;
    public float aoDirectLightingStrength;
    /// <summary>
    /// True between Apply and Remove. Evaluate acts only when this differs from DesiredOn, so it
    /// must match the real render state.
    /// </summary>
    public bool active;

    public Color clayColor = new Color(0.80f, 0.80f, 0.80f, 1f);
    public float claySmoothness = 0.4f;
    public Color backgroundColor = new Color(0.17f, 0.17f, 0.17f, 1f);
    // True-black background variant.
    public Color blackBackgroundColor = new Color(0f, 0f, 0f, 1f);
    public float studioExposure = 1f;
    /// <summary>
    /// Edge length in pixels of each generated face, read only when the cubemap is first built;
    /// BuildStudioCubemap raises values below 4 to 4.
    /// </summary>
    public int cubemapSize = 64;
    /// <summary>
    /// When false, SSAO can still be switched off but is never switched on and never has settings
    /// written.
    /// </summary>
    public bool controlAmbientOcclusion = true;
    public float aoIntensity = 50f;

    /// <summary>
    /// MakeClay writes a property only when the material's shader declares it, so one routine
    /// covers shaders that use _BaseColor and _Smoothness as well as those that use _Color and
    /// _Glossiness.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
    private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
    private static readonly int GlossinessId = Shader.PropertyToID("_Glossiness");
    private static readonly int WorkflowModeId = Shader.PropertyToID("_WorkflowMode");
    private static readonly int EnvReflectionsId = Shader.PropertyToID("_EnvironmentReflections");
    private static readonly int GlossyReflectionsId = Shader.PropertyToID("_GlossyReflections");
    private static readonly int SpecColorId = Shader.PropertyToID("_SpecColor");

    /// <summary>
    /// Set by the first Initialize call so that later calls do not add the event handlers a second
    /// time.
    /// </summary>
    private bool subscribed;

    // Studio environment, owned here and destroyed in OnDestroy.
    private Cubemap studioCubemap;
    private Material studioSkyboxMaterial;
    /// <summary>
    /// True only while the studio skybox installed here is in RenderSettings; it gates
    /// RestoreRenderState, so the saved values are written back only after SaveRenderState has
    /// captured them.
    /// </summary>
    private bool weInstalledEnv;
    /// <summary>
    /// Snapshot filled by SaveRenderState just before the studio environment replaces it.
    /// </summary>
    private Material savedSkybox;
    private AmbientMode savedAmbientMode;
    private DefaultReflectionMode savedReflectionMode;
    private CameraClearFlags savedClearFlags;
    private Color savedBackgroundColor;
    /// <summary>
    /// Set once camera state has been captured; without it RestoreRenderState leaves the camera
    /// alone.
    /// </summary>
    private bool savedCameraValid;

    /// <summary>
    /// Set only when SuspendForPbr turned Auto into ForcedOff, so EndPbrSuspension knows to go back
    /// to Auto; SetMode clears it.
    /// </summary>
    public bool suspendedByPbr;

    // True while the PBR viewport owns the studio environment.
    public bool environmentYieldedToPbr;

    /// <summary>
    /// Raised after the mode, trueBlack or the active state changes.
    /// </summary>
    public event Action OnChanged;

    /// <summary>
    /// Raised each time the studio environment is installed or restored, that is, whenever
    /// OwnsEnvironment's answer may have changed.
    /// </summary>
    public event Action OnEnvironmentOwnershipChanged;

    /// <summary>
    /// SSAO is switched off first, so the pipeline's AO feature stays disabled until Apply enables
    /// it. Every handler attached below ends in Evaluate or Remove.
    /// </summary>
    public void Initialize()
    {
        if (subscribed)
            return;
        subscribed = true;
        SetAmbientOcclusion(false);
        trueBlack = UserPreferences.GetClayTrueBlack(trueBlack);
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
        if (layerManager != null)
            layerManager.OnLayersChanged += Evaluate;
        if (appManager != null)
            appManager.OnStateChanged += HandleStateChanged;
        if (skyboxBackground != null)
            skyboxBackground.OnChanged += Evaluate;
    }

    /// <summary>
    /// Remove runs before the studio material is destroyed, so the saved skybox is back in
    /// RenderSettings before the material it replaced goes away.
    /// </summary>
    private void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
        if (layerManager != null)
            layerManager.OnLayersChanged -= Evaluate;
        if (appManager != null)
            appManager.OnStateChanged -= HandleStateChanged;
        if (skyboxBackground != null)
            skyboxBackground.OnChanged -= Evaluate;
        if (active)
            Remove();
        if (studioSkyboxMaterial != null)
            Destroy(studioSkyboxMaterial);
        if (studioCubemap != null)
            Destroy(studioCubemap);
    }

    private void HandlePaintReady()
    {
        Evaluate();
    }

    /// <summary>
    /// Ending the PBR suspension here returns the mode to Auto for the next model, but only if
    /// SuspendForPbr set it.
    /// </summary>
    private void HandlePaintCleared()
    {
        if (active)
            Remove();
        EndPbrSuspension();
    }

    /// <summary>
    /// Leaving Viewing or Painting, or losing the model, removes clay at once; any other state
    /// change goes through Evaluate.
    /// </summary>
    private void HandleStateChanged(AppManager.AppState s)
    {
        if (!HasModel() && active)
        {
            Remove();
            return;
        }
        Evaluate();
    }

    /// <summary>
    /// An explicit mode choice also clears suspendedByPbr, so a later EndPbrSuspension will not
    /// overwrite it with Auto.
    /// </summary>
    public void SetMode(Mode m)
    {
        mode = m;
        suspendedByPbr = false; // an explicit request clears any suspension
        Evaluate();
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Only Auto is suspended. ForcedOn and ForcedOff are left as the user set them, and
    /// suspendedByPbr stays false, so EndPbrSuspension will not touch them.
    /// </summary>
    public void SuspendForPbr()
    {
        if (mode == Mode.ForcedOff)
            return;

        if (mode == Mode.ForcedOn)
            return;

        mode = Mode.ForcedOff;
        suspendedByPbr = true;
        Evaluate();
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Does nothing unless SuspendForPbr did the suspending; it then returns to Auto, because Auto
    /// is the only mode that is ever suspended.
    /// </summary>
    public void EndPbrSuspension()
    {
        if (!suspendedByPbr)
            return;

        suspendedByPbr = false;
        mode = Mode.Auto;
        Evaluate();
        OnChanged?.Invoke();
    }

    /// <summary>
    /// An unchanged value returns early, with no preference write and no OnChanged event.
    /// </summary>
    public void SetTrueBlack(bool on)
    {
        if (trueBlack == on)
            return;
        trueBlack = on;
        UserPreferences.SaveClayTrueBlack(trueBlack);
        ApplyTrueBlackNow();
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Acts only while active. Materials are rewritten in the newly chosen branch, and the camera
    /// background changes only if this component installed the environment, so a yielded or
    /// user-owned camera is left as it is.
    /// </summary>
    public void ApplyTrueBlackNow()
    {
        if (!active)
            return;
        GameObject model = CurrentModel();
        if (model != null)
            ApplyClayMaterials(model);
        if (weInstalledEnv && viewCamera != null)
            viewCamera.backgroundColor = CurrentBackgroundColor();
    }

    public Color CurrentBackgroundColor()
    {
        return trueBlack ? blackBackgroundColor : backgroundColor;
    }

    /// <summary>Re-evaluate after any change to the inputs.</summary>
    public void Evaluate()
    {
        // Example: in Auto mode with a model in Painting, no user skybox, and every paint manager
        // reporting no source texture, want is true, so Apply runs if active is false. Repeat
        // calls with matching state do nothing.
        bool want = DesiredOn();
        if (want && !active)
            Apply();
        else if (!want && active)
            Remove();
    }

    private bool DesiredOn()
    {
        if (mode == Mode.ForcedOff)
            return false;
        // ForcedOn still needs a loaded model, so Apply is never attempted without one.
        if (mode == Mode.ForcedOn)
            return HasModel();

        // Auto: loaded model with no base color. Never while the user has
        // their own lighting environment on — clay must not clobber it.
        return HasModel() && !UserEnvActive() && ModelHasNoBaseMap();
    }

    /// <summary>
    /// A model counts only when it exists and the app is in Viewing or Painting; any other state
    /// reads as no model.
    /// </summary>
    private bool HasModel()
    {
        return CurrentModel() != null && appManager != null &&
               (appManager.currentState == AppManager.AppState.Viewing ||
                appManager.currentState == AppManager.AppState.Painting);
    }

    private bool UserEnvActive()
    {
        return skyboxBackground != null && skyboxBackground.active;
    }

    /// <summary>
    /// Returns true only when at least one paint manager exists and every non-null one reports no
    /// source texture; a single textured manager returns false. Null entries are skipped, so a list
    /// made only of nulls returns true.
    /// </summary>
    private bool ModelHasNoBaseMap()
    {
        if (paintEngine == null)
            return false;
        List<PaintManager> pms = paintEngine.activePaintManagers;
        if (pms == null || pms.Count == 0)
            return false; // paintability not evaluated yet — try again on load complete
        for (int i = 0; i < pms.Count; i++)
        {
            if (pms[i] == null)
                continue;
            if (!paintEngine.HasNoSourceTexture(pms[i]))
                return false;
        }
        return true;
    }

    private GameObject CurrentModel()
    {
        if (appManager == null || appManager.modelImporter == null)
            return null;
        return appManager.modelImporter.currentModel;
    }

    /// <summary>
    /// With no model it returns without setting active, so the next event's Evaluate tries again.
    /// Active is set last, after the environment, materials and AO are in place.
    /// </summary>
    private void Apply()
    {
        GameObject model = CurrentModel();
        if (model == null)
            return;

        InstallStudioEnvIfNeeded();
        ApplyClayMaterials(model);
        SetAmbientOcclusion(true);
        active = true;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Steps run in the reverse of Apply's order. Render state is restored only if it was installed
    /// here. Without a model the material step is skipped, but active is still cleared.
    /// </summary>
    private void Remove()
    {
        SetAmbientOcclusion(false);
        if (weInstalledEnv)
            RestoreRenderState();
        GameObject model = CurrentModel();
        if (model != null)
            RestoreMatteMaterials(model);
        active = false;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Inactive children are included. Edits go to sharedMaterials, so they land on the material
    /// objects every renderer using them shares, not on per-renderer copies.
    /// </summary>
    private void ApplyClayMaterials(GameObject model)
    {
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null)
                continue;
            Material[] materials = renderer.sharedMaterials;
            if (materials == null)
                continue;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null)
                    MakeClay(materials[i]);
            }
        }
    }

    /// <summary>
    /// Both color properties get clayColor. In URP-style shaders a keyword selects the shader
    /// variant, so each float is paired with its keyword to make the change show. The trueBlack
    /// branch picks the specular workflow (0) with black specular and no reflections.
    /// </summary>
    private void MakeClay(Material mat)
    {
        if (mat.HasProperty(BaseColorId))
            mat.SetColor(BaseColorId, clayColor);
        if (mat.HasProperty(ColorId))
            mat.SetColor(ColorId, clayColor);

        if (trueBlack)
        {
            // Fully matte: specular workflow with black specular and no reflections.
            if (mat.HasProperty(WorkflowModeId))
            {
                mat.SetFloat(WorkflowModeId, 0f);
                mat.EnableKeyword("_SPECULAR_SETUP");
            }
            if (mat.HasProperty(SpecColorId))
                mat.SetColor(SpecColorId, Color.black);
            if (mat.HasProperty(MetallicId))
                mat.SetFloat(MetallicId, 0f);
            if (mat.HasProperty(SmoothnessId))
                mat.SetFloat(SmoothnessId, 0f);
            if (mat.HasProperty(GlossinessId))
                mat.SetFloat(GlossinessId, 0f);
            if (mat.HasProperty(EnvReflectionsId))
            {
                mat.SetFloat(EnvReflectionsId, 0f);
                mat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            }
            if (mat.HasProperty(GlossyReflectionsId))
            {
                mat.SetFloat(GlossyReflectionsId, 0f);
                mat.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
            }
            return;
        }

        // The normal branch undoes every trueBlack change (workflow 1, keywords off, reflections
        // on), so toggling trueBlack while active switches cleanly between the two looks.
        if (mat.HasProperty(WorkflowModeId))
        {
            mat.SetFloat(WorkflowModeId, 1f);
            mat.DisableKeyword("_SPECULAR_SETUP");
        }
        if (mat.HasProperty(MetallicId))
            mat.SetFloat(MetallicId, clayMetallic);
        if (mat.HasProperty(SmoothnessId))
            mat.SetFloat(SmoothnessId, claySmoothness);
        if (mat.HasProperty(GlossinessId))
            mat.SetFloat(GlossinessId, claySmoothness);
        if (mat.HasProperty(EnvReflectionsId))
        {
            mat.SetFloat(EnvReflectionsId, 1f);
            mat.DisableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        }
        if (mat.HasProperty(GlossyReflectionsId))
        {
            mat.SetFloat(GlossyReflectionsId, 1f);
            mat.DisableKeyword("_GLOSSYREFLECTIONS_OFF");
        }
    }

    /// <summary>
    /// Hands the model to the two reset components, skipping either one that is not assigned.
    /// </summary>
    private void RestoreMatteMaterials(GameObject model)
    {
        if (smoothnessReset != null)
            smoothnessReset.ProcessModel(model);
        if (baseColorReset != null)
            baseColorReset.ProcessModel(model);
    }

    /// <summary>
    /// Turning off always goes ahead; turning on needs controlAmbientOcclusion. SetActive(bool) is
    /// looked up by reflection on each SSAO feature, and settings are written only when turning on.
    /// </summary>
    public void SetAmbientOcclusion(bool on)
    {
        if (on && !controlAmbientOcclusion)
            return;
        ForEachSsaoFeature(feature =>
        {
            MethodInfo setActive = feature.GetType().GetMethod("SetActive", new Type[] { typeof(bool) });
            if (setActive != null)
                setActive.Invoke(feature, new object[] { on });
            if (on)
                WriteAoSettings(feature);
        });
    }

    /// <summary>
    /// Writes the current values into every SSAO feature without changing whether it is on, whether
    /// or not clay is active.
    /// </summary>
    public void ApplyAoSettings()
    {
        if (!controlAmbientOcclusion)
            return;
        ForEachSsaoFeature(WriteAoSettings);
    }

    /// <summary>
    /// Negative input is stored as 0; for example SetAoIntensity(-5) stores 0.
    /// </summary>
    public void SetAoIntensity(float v)
    {
        aoIntensity = Mathf.Max(0f, v);
        ApplyAoSettings();
    }

    public void SetAoRadius(float v)
    {
        aoRadius = Mathf.Max(0f, v);
        ApplyAoSettings();
    }

    /// <summary>
    /// Example: SetAoDirectLightingStrength(1.4) stores 1.
    /// </summary>
    public void SetAoDirectLightingStrength(float v)
    {
        aoDirectLightingStrength = Mathf.Clamp01(v);
        ApplyAoSettings();
    }

    /// <summary>
    /// If the private m_Settings field is missing or null, it returns without writing anything.
    /// </summary>
    private void WriteAoSettings(object feature)
    {
        FieldInfo settingsField = feature.GetType().GetField("m_Settings", BindingFlags.Instance | BindingFlags.NonPublic);
        object settings = settingsField != null ? settingsField.GetValue(feature) : null;
        if (settings == null)
            return;
        SetFloatField(settings, "Intensity", aoIntensity);
        SetFloatField(settings, "Radius", aoRadius);
        SetFloatField(settings, "DirectLightingStrength", aoDirectLightingStrength);
    }

    /// <summary>
    /// Matches a public or non-public instance field by exact name and writes it only if its type
    /// is float; other names are ignored without error.
    /// </summary>
    private static void SetFloatField(object obj, string name, float value)
    {
        FieldInfo field = obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null && field.FieldType == typeof(float))
            field.SetValue(obj, value);
    }

    // The SSAO renderer feature is internal to URP, so it is reached by reflection.
    private void ForEachSsaoFeature(Action<object> act)
    {
        // The current pipeline is tried first, then the default one; with neither, nothing is
        // visited. Any reflection exception is logged as a warning and stops the loop, so features
        // after the failing one are not visited.
        try
        {
            RenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline;
            if (pipeline == null)
                pipeline = GraphicsSettings.defaultRenderPipeline;
            if (pipeline == null)
                return;
            FieldInfo listField = pipeline.GetType().GetField("m_RendererDataList", BindingFlags.Instance | BindingFlags.NonPublic);
            if (listField == null)
                return;
            Array rendererDataList = listField.GetValue(pipeline) as Array;
            if (rendererDataList == null)
                return;
            for (int i = 0; i < rendererDataList.Length; i++)
            {
                object rendererData = rendererDataList.GetValue(i);
                if (rendererData == null)
                    continue;
                PropertyInfo featuresProperty = rendererData.GetType().GetProperty("rendererFeatures");
                if (featuresProperty == null)
                    continue;
                IList features = featuresProperty.GetValue(rendererData) as IList;
                if (features == null)
                    continue;
                for (int j = 0; j < features.Count; j++)
                {
                    object feature = features[j];
                    // Features are matched by a substring of the type name, so every feature class
                    // whose name contains this text receives the action.
                    if (feature != null && feature.GetType().Name.Contains("ScreenSpaceAmbientOcclusion"))
                        act(feature);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ClayPreviewController] SSAO reflection failed: " + e.Message);
        }
    }

    public bool OwnsEnvironment()
    {
        return weInstalledEnv;
    }

    /// <summary>
    /// The flag is set even when nothing is installed, so a later Apply will not install the studio
    /// environment while the PBR viewport holds it.
    /// </summary>
    public void YieldEnvironment()
    {
        environmentYieldedToPbr = true;
        if (weInstalledEnv)
            RestoreRenderState();
    }

    /// <summary>
    /// Reinstalls the environment only if clay is still active; otherwise the next Apply installs
    /// it.
    /// </summary>
    public void ReclaimEnvironment()
    {
        if (!environmentYieldedToPbr)
            return;
        environmentYieldedToPbr = false;
        if (active)
            InstallStudioEnvIfNeeded();
    }

    /// <summary>
    /// Three cases leave weInstalledEnv false and RenderSettings untouched: the environment is
    /// yielded, the user's environment is on, or the skybox shader is missing. State is saved
    /// before it is overwritten, and DynamicGI.UpdateEnvironment refreshes ambient lighting from
    /// the new skybox.
    /// </summary>
    private void InstallStudioEnvIfNeeded()
    {
        if (environmentYieldedToPbr)
        {
            weInstalledEnv = false;
            return;
        }
        if (UserEnvActive())
        {
            weInstalledEnv = false;
            return;
        }
        EnsureStudioMaterial();
        if (studioSkyboxMaterial == null)
        {
            weInstalledEnv = false;
            return;
        }
        SaveRenderState();
        RenderSettings.skybox = studioSkyboxMaterial;
        RenderSettings.ambientMode = AmbientMode.Skybox;
        RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;
        if (viewCamera != null)
        {
            viewCamera.clearFlags = CameraClearFlags.SolidColor;
            viewCamera.backgroundColor = CurrentBackgroundColor();
        }
        weInstalledEnv = true;
        DynamicGI.UpdateEnvironment();
        RaiseEnvironmentOwnershipChanged();
    }

    private void RaiseEnvironmentOwnershipChanged()
    {
        OnEnvironmentOwnershipChanged?.Invoke();
    }

    /// <summary>
    /// Camera state is captured only when a camera is assigned, and savedCameraValid records that
    /// it was.
    /// </summary>
    private void SaveRenderState()
    {
        savedSkybox = RenderSettings.skybox;
        savedAmbientMode = RenderSettings.ambientMode;
        savedReflectionMode = RenderSettings.defaultReflectionMode;
        if (viewCamera != null)
        {
            savedClearFlags = viewCamera.clearFlags;
            savedBackgroundColor = viewCamera.backgroundColor;
            savedCameraValid = true;
        }
    }

    /// <summary>
    /// Puts back the snapshot from SaveRenderState, clears weInstalledEnv and refreshes ambient
    /// lighting, then raises the ownership event.
    /// </summary>
    private void RestoreRenderState()
    {
        RenderSettings.skybox = savedSkybox;
        RenderSettings.ambientMode = savedAmbientMode;
        RenderSettings.defaultReflectionMode = savedReflectionMode;
        if (viewCamera != null && savedCameraValid)
        {
            viewCamera.clearFlags = savedClearFlags;
            viewCamera.backgroundColor = savedBackgroundColor;
        }
        weInstalledEnv = false;
        DynamicGI.UpdateEnvironment();
        RaiseEnvironmentOwnershipChanged();
    }

    /// <summary>
    /// The cubemap and material are each built once and reused. Exposure, with negatives raised to
    /// 0, and rotation are rewritten on every call, so a changed studioExposure takes effect on the
    /// next install. If the shader is missing, the cubemap is still kept but the material stays
    /// null.
    /// </summary>
    private void EnsureStudioMaterial()
    {
        if (studioCubemap == null)
            studioCubemap = BuildStudioCubemap(cubemapSize);
        if (studioSkyboxMaterial == null)
        {
            Shader shader = Shader.Find("Skybox/Cubemap");
            if (shader == null)
            {
                Debug.LogWarning("[ClayPreviewController] 'Skybox/Cubemap' shader missing; clay lights from ambient only.");
                return;
            }
            studioSkyboxMaterial = new Material(shader);
            studioSkyboxMaterial.SetTexture("_Tex", studioCubemap);
            studioSkyboxMaterial.SetColor("_Tint", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        }
        studioSkyboxMaterial.SetFloat("_Exposure", Mathf.Max(0f, studioExposure));
        studioSkyboxMaterial.SetFloat("_Rotation", 0f);
    }

    /// <summary>
    /// Each face pixel samples the direction through its centre: with size 64, x=0 gives
    /// u=(0.5/64)*2-1≈-0.984 and x=63 gives ≈0.984. There are no mipmaps, and Apply(false) uploads
    /// the pixels. The returned cubemap is new; EnsureStudioMaterial keeps its result in
    /// studioCubemap, which OnDestroy destroys.
    /// </summary>
    public Cubemap BuildStudioCubemap(int size)
    {
        if (size < 4)
            size = 4;
        Cubemap cubemap = new Cubemap(size, TextureFormat.RGBA32, false);
        cubemap.wrapMode = TextureWrapMode.Clamp;
        CubemapFace[] faces = new CubemapFace[]
        {
            CubemapFace.PositiveX, CubemapFace.NegativeX,
            CubemapFace.PositiveY, CubemapFace.NegativeY,
            CubemapFace.PositiveZ, CubemapFace.NegativeZ
        };
        for (int faceIndex = 0; faceIndex < faces.Length; faceIndex++)
        {
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    Vector3 dir = DirForFace(faces[faceIndex], u, v).normalized;
                    pixels[y * size + x] = StudioColor(dir);
                }
            }
            cubemap.SetPixels(pixels, faces[faceIndex]);
        }
        cubemap.Apply(false);
        return cubemap;
    }

    /// <summary>
    /// The face's own axis is fixed at ±1 and u and v fill the other two components; the caller
    /// normalizes the result. Example: the PositiveY centre (u=v=0) gives (0,1,0), straight up.
    /// </summary>
    private static Vector3 DirForFace(CubemapFace face, float u, float v)
    {
        switch (face)
        {
            case CubemapFace.PositiveX:
                return new Vector3(1f, -v, -u);
            case CubemapFace.NegativeX:
                return new Vector3(-1f, -v, u);
            case CubemapFace.PositiveY:
                return new Vector3(u, 1f, v);
            case CubemapFace.NegativeY:
                return new Vector3(u, -1f, -v);
            case CubemapFace.PositiveZ:
                return new Vector3(u, -v, 1f);
            default:
                return new Vector3(-u, -v, -1f);
        }
    }

    // Bright warm top, neutral horizon, dark floor.
    private Color StudioColor(Vector3 dir)
    {
        // Example: dir.y=0.5 gives SmoothStep t=0.5, halfway from horizon to top, about (0.8,
        // 0.79, 0.785); dir.y=-1 gives t=1, the full bottom color.
        float height = Mathf.Clamp(dir.y, -1f, 1f);
        Color top = new Color(1f, 0.98f, 0.95f);
        Color horizon = new Color(0.6f, 0.6f, 0.62f);
        Color bottom = new Color(0.2f, 0.2f, 0.23f);
        Color result;
        if (height >= 0f)
        {
            float t = Mathf.SmoothStep(0f, 1f, height);
            result = Color.Lerp(horizon, top, t);
        }
        else
        {
            float t = Mathf.SmoothStep(0f, 1f, -height);
            result = Color.Lerp(horizon, bottom, t);
        }
        result.a = 1f;
        return result;
    }
}
