using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore;
using TriLibCore.SFB;
using UnityEngine;

/// <summary>
/// Reads an animation file into the model that is already on screen.
///
/// The animation file is loaded on its own and used only for its clips. Meshes,
/// materials, textures and colliders are not imported. The clips are checked
/// against the model's skeleton by bone path and then added to the model's
/// animation controller, so one model can carry clips from several files.
/// </summary>
public partial class AnimationFileLoader : MonoBehaviour
{
    public ModelAnimationController modelAnimation;
    public AnimationRigMatcher rigMatcher;
    public AnimationPoseLocker poseLocker;
    public StatusBarController statusBar;
    public ImportErrorDialogController errorDialog;

    public bool isLoading;
    public AnimationLoadReport lastReport;

    public string lastFilePath = "";

    public event Action<AnimationLoadReport> OnAnimationLoaded;
    public event Action<string> OnAnimationError;

    private AssetLoaderOptions loaderOptions;

    // True when an animation can usefully be loaded right now: no load already in
    // flight and a model on screen to receive it.
    public bool CanLoad()
    {
        return !isLoading && modelAnimation != null && modelAnimation.targetModel != null;
    }

    // Opens the file picker for an animation file.
    public void OpenFileDialog()
    {
        if (isLoading) return;

        if (modelAnimation == null || modelAnimation.targetModel == null)
        {
            Fail("Load a model before loading an animation.\n\nAn animation file carries no geometry - it only poses a rig that is already on screen.");
            return;
        }

        ExtensionFilter[] filters = new ExtensionFilter[]
        {
            new ExtensionFilter("Animation Files", "fbx", "dae", "gltf", "glb", "bvh"),
            new ExtensionFilter("All Files", "*")
        };

        string startFolder = UserPreferences.GetAnimationsFolder();
        if (string.IsNullOrEmpty(startFolder))
            startFolder = FolderRouter.Start(FolderPurpose.ImportModel);

        // A stored value may be a file rather than a folder; start in its folder.
        if (!string.IsNullOrEmpty(startFolder) && File.Exists(startFolder))
            startFolder = Path.GetDirectoryName(startFolder);

        var selectedFiles = NativeDialogs.OpenFilePanel("Load Animation", startFolder, filters, false);

        // A cancelled picker returns nothing and is not treated as an error.
        if (selectedFiles == null || selectedFiles.Count == 0 || !selectedFiles[0].HasData)
            return;

        LoadAnimation(selectedFiles[0].Name);
    }

    // Loads an animation file into the current model.
    public void LoadAnimation(string filePath)
    {
        if (isLoading) return;

        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            Fail("That animation file could not be found.\n\nDetails: " + filePath);
            return;
        }

        if (modelAnimation == null || modelAnimation.targetModel == null)
        {
            Fail("Load a model before loading an animation.");
            return;
        }

        isLoading = true;
        lastFilePath = filePath;
        // The folder is remembered even if the load later fails, so the picker reopens where the
        // user last looked.
        string folderStoredPath = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(folderStoredPath))
        {
            UserPreferences.SaveAnimationsFolder(folderStoredPath);
        }

        // Everything but the animation is switched off; the file is only read for
        // its clips.
        if (loaderOptions == null)
        {
            loaderOptions = AssetLoader.CreateDefaultLoaderOptions(false, true);
        }
        loaderOptions.ImportMeshes = false;
        loaderOptions.ImportTextures = false;
        loaderOptions.ImportMaterials = false;
        loaderOptions.GenerateColliders = false;
        // Legacy animation type gives the clips an Animation component, which CollectClips reads
        // first.
        loaderOptions.AnimationType = TriLibCore.General.AnimationType.Legacy;
        // No unloader is attached because the imported object is destroyed by hand once its clips
        // are taken.
        loaderOptions.AddAssetUnloader = false;

        if (statusBar != null)
            statusBar.SetStatus("Loading animation " + Path.GetFileName(filePath) + "...");

        Debug.Log("[AnimationFileLoader] Loading animation: " + filePath);

        AssetLoader.LoadModelFromFile(
            filePath,
            null,
            new Action<AssetLoaderContext>(OnAnimationFileLoaded),
            null,
            new Action<IContextualizedError>(OnLoadError),
            null,
            loaderOptions,
            null,
            false,
            null,
            false);
    }

    private void OnAnimationFileLoaded(AssetLoaderContext context)
    {
        // Cleared first so that every return below, including the failures, leaves the loader
        // ready for another file.
        isLoading = false;

        GameObject imported = context != null ? context.RootGameObject : null;

        if (imported == null)
        {
            Fail("That file did not contain anything JalnoNor could read.");
            return;
        }

        // Deactivated at once so the imported hierarchy never renders or runs beside the model
        // during the checks.
        imported.SetActive(false);

        try
        {
            GameObject fileAnimationRoot;
            List<AnimationClip> clips = CollectClips(imported, out fileAnimationRoot);

            if (clips.Count == 0)
            {
                Fail("There is no animation in " + ShortName(lastFilePath) + ".\n\nThe file loaded, but it carries no clips - it is probably a model file rather than an animation, or the take was not included when it was exported.\n\nRe-export it with animation enabled, and check the take is not empty in the program it came from.");
                return;
            }

            // Without a rig matcher there is no report, and the load fails instead of adding
            // unchecked clips.
            AnimationLoadReport report = rigMatcher != null
                ? rigMatcher.Evaluate(modelAnimation.targetModel, fileAnimationRoot, clips)
                : null;

            if (report == null)
            {
                Fail("JalnoNor could not check this animation against the model.");
                return;
            }

            report.filePath = lastFilePath;
            report.shortName = ShortName(lastFilePath);
            lastReport = report;

            // A mismatch goes to ReportFailure rather than Fail; isLoading is already false, and
            // lastReport keeps the counts for the dialog.
            if (report.IsSkeletonMismatch())
            {
                ReportFailure(report.MismatchExplanation());
                return;
            }

            // A locked pose is released before the new clips are added.
            if (poseLocker != null && poseLocker.isLocked)
                poseLocker.Unlock();

            string loadedFrom = Path.GetFileNameWithoutExtension(lastFilePath);
            // AddClips returns how many clips were new; zero means each one was already on the
            // model.
            int added = modelAnimation.AddClips(clips, report.sampleRoot, loadedFrom);
            report.clipsAdded = added;

            if (added <= 0)
            {
                Fail("Those clips are already loaded on this model.");
                return;
            }

            // The added clips are the last ones in the controller's list.
            int first = modelAnimation.ClipCount() - added;
            for (int i = first; i < modelAnimation.ClipCount(); i++)
                report.addedClipNames.Add(modelAnimation.ClipName(i));

            Debug.Log("[AnimationFileLoader] " + report.StatusLine()
                      + " Sample root: " + (report.sampleRoot != null ? report.sampleRoot.name : "(none)"));

            if (statusBar != null)
                statusBar.SetStatus(report.StatusLine());

            if (OnAnimationLoaded != null)
                OnAnimationLoaded(report);
        }
        finally
        {
            // Only the clips outlive this method; the rest of the imported file is
            // released.
            ReleaseImportedAssets(imported);
            // Runs on every path out of the try, including the early failures, so no imported
            // hierarchy is left in the scene.
            Destroy(imported);
        }
    }

    // Pulls every clip out of an imported file.
    //
    // Clips are read from an Animation component first. When there is none, or it
    // holds no clips, they are read from an Animator's controller instead.
    public List<AnimationClip> CollectClips(GameObject imported, out GameObject fileAnimationRoot)
    {
        List<AnimationClip> clips = new List<AnimationClip>();
        // Defaults to the imported root, so the rig matcher always receives a root even when no
        // animation component is found.
        fileAnimationRoot = imported;

        if (imported == null) return clips;

        Animation animation = imported.GetComponentInChildren<Animation>(true);

        if (animation != null)
        {
            fileAnimationRoot = animation.gameObject;

            foreach (AnimationState state in animation)
            {
                // Duplicate clips are skipped, so the count equals the number of distinct clips.
                if (state == null || state.clip == null) continue;

                if (!clips.Contains(state.clip))
                    clips.Add(state.clip);
            }
        }

        // The Animator is only consulted when the Animation component gave nothing; when both are
        // present the Animation wins.
        if (clips.Count == 0)
        {
            Animator animator = imported.GetComponentInChildren<Animator>(true);

            if (animator != null && animator.runtimeAnimatorController != null)
            {
                fileAnimationRoot = animator.gameObject;

                AnimationClip[] controllerClips = animator.runtimeAnimatorController.animationClips;
                for (int i = 0; i < controllerClips.Length; i++)
                {
                    if (controllerClips[i] == null) continue;
                    if (!clips.Contains(controllerClips[i]))
                        clips.Add(controllerClips[i]);
                }
            }
        }

        return clips;
    }

    // ----------------------------------------------------------------------
    // Failure handling
    // ----------------------------------------------------------------------

    private void OnLoadError(IContextualizedError error)
    {
        isLoading = false;

        Exception ex = error == null ? null : error.GetInnerException();
        // The full exception goes to the log; the user sees only its message.
        string rawDetail = ex == null ? "no exception detail" : ex.ToString();

        Debug.LogError("[AnimationFileLoader] Error loading " + lastFilePath + ": " + rawDetail);

        string detail = ex == null ? "" : ex.Message;

        Fail("JalnoNor could not read " + ShortName(lastFilePath) + ".\n\nThe file may be damaged, or saved in a format this build does not read. Try re-exporting it as FBX.\n\nDetails: " + (string.IsNullOrEmpty(detail) ? "no further detail" : detail));
    }

    // Every failure in this class comes through here, so every one of them leaves
    // the loader able to take a second attempt rather than stuck mid-load.
    private void Fail(string userMessage)
    {
        isLoading = false;
        // Newlines are flattened so the log holds the message on a single line.
        Debug.LogWarning("[AnimationFileLoader] " + userMessage.Replace("\n", " "));
        ReportFailure(userMessage);
    }

    private void ReportFailure(string userMessage)
    {
        if (errorDialog != null)
            errorDialog.ShowFileError("Could not use this animation", lastFilePath, userMessage);
        else if (statusBar != null)
            statusBar.SetStatus(userMessage);

        if (OnAnimationError != null)
            OnAnimationError(userMessage);
    }

    private string ShortName(string path)
    {
        // An empty path reads as "this file" in messages.
        if (string.IsNullOrEmpty(path)) return "this file";
        return Path.GetFileName(path);
    }
}

/// <summary>
/// What an animation load found when it checked the clips against the model, and
/// how much of them the current model can show.
/// </summary>
public class AnimationLoadReport
{
    public string filePath = "";
    public string shortName = "";

    public int clipsFound;
    public int clipsAdded;

    public int bonesInFile;
    public int bonesMatched;
    public int bonesDriven;

    // The part of the loaded model the clips were mapped onto.
    public GameObject sampleRoot;

    // Bone names the file's skeleton carried that the model did not, for the one
    // line saying what was expected.
    public readonly List<string> sampleUnmatchedNames = new List<string>();

    // The clip names the load put into the dropdown, in order.
    public readonly List<string> addedClipNames = new List<string>();

    // The clips were read but move nothing on this model.
    public bool IsSkeletonMismatch()
    {
        // True only when clips were read and none of them moves a bone; zero clips is not a
        // mismatch.
        return clipsFound > 0 && bonesDriven <= 0;
    }

    // One line for the status bar.
    public string StatusLine()
    {
        string clips = clipsAdded == 1 ? " clip, " : " clips, ";
        return "Loaded " + shortName + " - " + clipsAdded + clips
            + bonesMatched + " of " + bonesInFile + " bones matched, " + bonesDriven + " animated.";
    }

    // The message shown when the clips move nothing on this model, ending in a
    // "Details:" line with the counts.
    public string MismatchExplanation()
    {
        string details = "Details: " + clipsFound + " clip(s) read, " + bonesInFile
            + " bone(s) in the file, " + bonesMatched + " name match(es), 0 animated.";

        // With no name matches the rig is the wrong one; with matches but nothing moving the take
        // is flat, which is the second message.
        if (bonesMatched <= 0)
        {
            string people = "";
            if (sampleUnmatchedNames.Count > 0)
                people = " The file expects bones named " + JoinNames() + ".";

            return "This animation was made for a different skeleton, so it cannot pose the loaded model."
                + "\n\nThe bone names in the animation do not match any bone on this model." + people
                + "\n\nUse an animation exported from the same rig as this model, or re-export the animation from the file this model came from.\n\n" + details;
        }

        return "The bone names match, but this animation does not move anything."
            + "\n\nEvery clip in the file sampled to the model's rest pose, which usually means the file carries an empty or baked-flat take."
            + "\n\nRe-export the animation with its keyframes included, and check the take is not empty in the program it came from.\n\n" + details;
    }

    private string JoinNames()
    {
        string joined = "";
        for (int i = 0; i < sampleUnmatchedNames.Count; i++)
        {
            if (i > 0) joined += ", ";
            joined += "\"" + sampleUnmatchedNames[i] + "\"";
        }
        return joined;
    }
}
