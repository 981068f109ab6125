using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

// Freezes the current pose of a skinned model into its mesh colliders, so that
// painting hits the model where it is shown on screen.
public class AnimationPoseLocker : MonoBehaviour
{
    public ModelAnimationController modelAnimation;
    public SkinnedMeshSnapshot skinnedSnapshot;

    public bool isLocked;
    public int skinnedRenderersLocked;
    public float lastLockMillis;

    private GameObject model;

    // The baked meshes are destroyed on Unlock.
    private readonly List<SkinnedMeshRenderer> lockedSkins = new List<SkinnedMeshRenderer>();
    private readonly List<MeshCollider> lockedColliders = new List<MeshCollider>();
    private readonly List<Mesh> originalColliderMeshes = new List<Mesh>();
    private readonly List<Mesh> bakedMeshes = new List<Mesh>();

    public void Bind(GameObject newModel)
    {
        // Releasing any earlier lock first ensures no baked mesh or swapped collider remains on
        // the previous model.
        Unlock();
        model = newModel;
    }

    // True when a hit on this model's colliders matches what is shown.
    //
    // A locked model is always safe, a playing animation never is. Otherwise the
    // skinned snapshot decides, or, without one, an animation that has not moved
    // from its start.
    public bool IsPaintSafe()
    {
        // A locked pose matches the colliders whatever the animation is doing.
        if (isLocked) return true;
        if (modelAnimation != null && modelAnimation.isPlaying) return false;
        if (skinnedSnapshot != null) return !skinnedSnapshot.IsPoseDirty();

        // With no snapshot, a model without animation, or one still at time zero, counts as
        // matching its colliders.
        return modelAnimation == null || !modelAnimation.hasAnimation
               || modelAnimation.NormalizedTime() <= 0f;
    }

    // Bakes every skinned mesh in its current pose and puts the baked mesh on its
    // MeshCollider, adding a collider where there is none.
    public void LockCurrentPose()
    {
        if (isLocked || model == null) return;

        // Settle a pending snapshot refresh before the pose is baked.
        if (skinnedSnapshot != null && skinnedSnapshot.IsPoseDirty())
            skinnedSnapshot.RefreshNow();

        Stopwatch stopwatch = Stopwatch.StartNew();

        lockedSkins.Clear();
        lockedColliders.Clear();
        originalColliderMeshes.Clear();
        bakedMeshes.Clear();

        SkinnedMeshRenderer[] skins = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skins.Length; i++)
        {
            SkinnedMeshRenderer skin = skins[i];
            if (skin == null || skin.sharedMesh == null) continue;

            MeshCollider collider = skin.GetComponent<MeshCollider>();
            if (collider == null)
            {
                collider = skin.gameObject.AddComponent<MeshCollider>();
                ColliderBaker.ApplyPaintTargetOptions(collider);
            }

            // The baked mesh stays alive as the collider's mesh until Unlock; the
            // collider's previous mesh is kept so it can be restored.
            Mesh frozen = new Mesh();
            frozen.name = skin.name + "_PosedCollider";
            skin.BakeMesh(frozen, true);

            lockedSkins.Add(skin);
            lockedColliders.Add(collider);
            // Records the collider's mesh from before the swap, which is null for a collider just
            // added, so Unlock restores that state.
            originalColliderMeshes.Add(collider.sharedMesh);
            bakedMeshes.Add(frozen);

            ColliderBaker.ApplyPaintTargetOptions(collider);
            // Setting null first forces the collider to rebuild even when the mesh reference is
            // reused.
            collider.sharedMesh = null;
            collider.sharedMesh = frozen;
        }

        stopwatch.Stop();

        skinnedRenderersLocked = lockedSkins.Count;
        lastLockMillis = stopwatch.ElapsedMilliseconds;
        isLocked = true;

        UnityEngine.Debug.Log("[PoseLocker] Locked pose: rebaked " + skinnedRenderersLocked
                              + " skinned collider(s) in " + lastLockMillis + " ms.");
    }

    public void Unlock()
    {
        if (!isLocked)
        {
            // Even when not locked, any leftover baked meshes are disposed and the lists emptied.
            DisposeBaked();
            return;
        }

        for (int i = 0; i < lockedColliders.Count; i++)
        {
            MeshCollider collider = lockedColliders[i];
            if (collider == null) continue;

            ColliderBaker.ApplyPaintTargetOptions(collider);
            collider.sharedMesh = null;
            // Indices line up because all four lists are filled together in LockCurrentPose.
            collider.sharedMesh = originalColliderMeshes[i];
        }

        DisposeBaked();

        skinnedRenderersLocked = 0;
        isLocked = false;

        UnityEngine.Debug.Log("[PoseLocker] Unlocked: pre-lock colliders restored.");
    }

    public void ToggleLock()
    {
        if (isLocked) Unlock();
        else LockCurrentPose();
    }

    private void Update()
    {
        if (!isLocked) return;

        // Put the frozen pose back if something else replaced a collider's mesh.
        for (int i = 0; i < lockedColliders.Count; i++)
        {
            MeshCollider collider = lockedColliders[i];
            Mesh frozen = bakedMeshes[i];

            if (collider == null || frozen == null) continue;

            // Another component may have swapped the collider's mesh; the frozen mesh is set back
            // every frame while locked.
            if (collider.sharedMesh != frozen)
            {
                ColliderBaker.ApplyPaintTargetOptions(collider);
                collider.sharedMesh = frozen;
            }
        }
    }

    private void DisposeBaked()
    {
        for (int i = 0; i < bakedMeshes.Count; i++)
        {
            if (bakedMeshes[i] != null) UnityEngine.Object.Destroy(bakedMeshes[i]);
        }

        lockedSkins.Clear();
        lockedColliders.Clear();
        originalColliderMeshes.Clear();
        bakedMeshes.Clear();
    }
}
