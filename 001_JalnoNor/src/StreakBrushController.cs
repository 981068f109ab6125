/*
 * Paints gravity-driven streaks onto the active paint layer of whatever mesh is under the pointer,
 * using one shader material with three passes: smudge, erase and drip line. Update runs a press,
 * drag and release cycle. A drag is split into evenly spaced dabs, and each dab raycasts to a
 * mesh, resolves its paint manager and active layer texture, and redraws that layer by pulling
 * color along the screen-space direction of world down. Painted dabs may spawn runners that keep
 * crawling downhill after release, and touched spots are drained back with erase stamps while the
 * pointer stays down. Every write adds its manager to paintedPms so RenderPainted can refresh it.
 * Once nothing is painting or running, CommitPaint optionally dilates seams, commits each layer
 * and frees the per-manager layer snapshots.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Update does real work only while streakActive is set. The component owns the drip material and
/// the temporary snapshot textures; SetActive(false) and OnDisable commit the stroke and release
/// the snapshots, and OnDestroy also destroys the material.
/// </summary>
public class StreakBrushController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;
    public StrokeDepthLock depthLock;

    /// <summary>
    /// While false, Update returns at once; SetActive also mirrors this flag onto the input
    /// blocker's streak flag.
    /// </summary>
    public bool streakActive;
    /// <summary>
    /// Found or added by EnsureColorProbe, and only read when dripDeposit is on, to pick the color
    /// a new runner carries.
    /// </summary>
    public StreakColorProbe colorProbe;

    /// <summary>
    /// Created once by EnsureProjectMaterial and shared by every pass; each draw sets the uniforms
    /// it needs before calling SetPass.
    /// </summary>
    Material projectMaterial;
    /// <summary>
    /// True from the first press dab that hits a paintable surface until release, abort or commit;
    /// the drag and release branches only run while it is set.
    /// </summary>
    bool strokePainting;
    /// <summary>
    /// Remembers what was last written to orbitCamera.blockInput, so LockCamera only writes on a
    /// change.
    /// </summary>
    bool cameraLocked;
    /// <summary>
    /// Start point of the next FlowSegment, so consecutive frames join into one continuous trail.
    /// </summary>
    Vector2 lastPaintScreen;
    /// <summary>
    /// Set together with lastDabUv only by a painted FlowDab; TrySpawn reads both to take a new
    /// runner's color from the layer under the dab just laid.
    /// </summary>
    RenderTexture lastDabRt;
    Vector2 lastDabUv;
    /// <summary>
    /// Lowered by the clamped frame time each Update; TrySpawn refuses while it is positive. With
    /// spawnPerSecond 10 it is reset to 0.1 s after each spawn.
    /// </summary>
    float spawnCooldown;

    [Header("Streak Tuning")]
    public float streakAmount = 1f;   // deposit strength of each dab, 1 = full
    public float streakFalloff = 0.5f; // dab edge softness, 0 hard 1 long gradient
    public float streakMomentum = 1f; // fraction of the extra run time granted after release
    /// <summary>
    /// MomentumSeconds multiplies this by streakMomentum clamped to 0..1, so the defaults give 1 ×
    /// 2.5 = 2.5 s.
    /// </summary>
    public float maxMomentumSeconds = 2.5f; // most extra run time after release, in seconds

    // Every dab pulls color from a point behind it along the downhill direction and stamps it at the current point.
    [Range(0f, 1f)] public float pullRadiusFraction = 0.3f; // pull depth behind the stamp, in brush radii
    [Range(0f, 1f)] public float wanderFraction = 0.1f;   // sideways wander of the sample, in pull depths
    [Range(0f, 0.15f)] public float maxPullUvFraction = 0.15f; // cap on the pull distance in uv space
    /// <summary>
    /// DepositStrength multiplies by frame time × this value, so at 30 fps each dab deposits twice
    /// as much as at 60, keeping the strength per second level.
    /// </summary>
    public float referenceFps = 60f;   // frame rate the per frame strength was balanced at

    // Fallen runners: each run carries its own color down the slope until it dies out.
    public float runLifeSeconds = 2f;       // how long a fallen run lasts before it fades out
    public float runSpeedRadiiPerSec = 9f;  // how fast a fallen run travels, in brush radii per second
    [Range(0f, 1f)] public float runWanderFraction = 0.5f;
    /// <summary>
    /// TrySpawn draws each runner's radius scale uniformly between these two values, ordering them
    /// first, so swapping them in the inspector is harmless.
    /// </summary>
    public float runnerRadiusMin = 0.1f;
    public float runnerRadiusMax = 0.6f;
    public float spawnPerSecond = 10f;      // cap on how fast fallen runs appear; per-dab spacing does the rest
    /// <summary>
    /// TrySpawn stops adding runners at this count, treating any value below 1 as 1.
    /// </summary>
    public int maxRunners = 96;
    /// <summary>
    /// Zero or below turns the spacing check off, leaving only the cooldown and maxRunners limits.
    /// </summary>
    public float spawnSpacingRadii = 0.9f;  // new run only after this many radii away from the earlier ones of the stroke
    public float eraseCapPerDab = 0.4f;

    // Drips: each run lays a line of its own color.
    [Range(0f, 1f)] public float dripHardness = 0.85f; // crisp full coverage line
    [Range(0f, 1f)] public float tailThinning = 0.45f; // end of life width vs full width
    public float beadScale = 1.5f;          // bead radius multiplier over the head's width
    /// <summary>
    /// Without dripDeposit a bead dabs once per frame for this many frames; with dripDeposit the
    /// bead is one capsule stamp and the runner is removed. Values below 1 act as 1.
    /// </summary>
    public int beadFrames = 4;              // frames the bead holds before release

    /// <summary>
    /// At 0.001 or below, touching, keep lookups and draining are all skipped; otherwise the value
    /// is passed to StepSpot as the release rate.
    /// </summary>
    [Range(0f, 1f)] public float sourceFade = 0.5f;      // release speed: 0 source never changes, 1 source released instantly
    [Range(0f, 1f)] public float sourceMinThickness = 0.25f; // a thin bridge releases as the smaller of remembered width and this fraction of a full dab
    public float sourceThinSeconds = 0.8f;               // how long a released dab stays visibly thin
    public float eraseBackFraction = 0.7f;
    /// <summary>
    /// Clamped to at least 0.1 before scaling the drained spot radius in TickSourceDrain.
    /// </summary>
    public float eraseRadiusFraction = 0.9f;     // erase stamp width vs the dab radius
    [Range(0f, 1f)] public float eraseHardness = 0.35f;  // erase stamp edge hardness

    /// <summary>
    /// At zero or below, every pass gets a world radius of 0 for its depth window; otherwise the
    /// value scales the brush's world radius.
    /// </summary>
    public float depthGateMargin = 3f;    // depth window around the dab, in brush radii
    /// <summary>
    /// Only used when dripDeposit is off, and clamped to 1..8.
    /// </summary>
    public int dripSubSteps = 3;       // sub steps per tick for runners when not depositing
    public bool dripDeposit = true;       // runs deposit a line in their own color where they travel
    public float dripGloss = 0.3f;        // highlight weight of the line
    public float dripRimDark = 0.25f;     // rim darkening strength
    public float dripEdgePx = 1.5f;       // stamp soft edge width in screen px
    public float dripHeadSwell = 1.3f;    // live head's leading bulb over the carried width
    public float dripBeadStretch = 0.9f;  // held bead's vertical stretch under its own weight
    public float dripBeadGloss = 0.55f;   // bead highlight weight
    public float dripMaxStepRadii = 2.5f;   // cap a run's own glide step to this many radii

    /// <summary>
    /// One temporary copy of each manager's active layer, sampled by smudge dabs so a dab never
    /// reads the texture it writes; snapshotFrame holds the version stamp each copy was taken at.
    /// </summary>
    readonly Dictionary<PaintManager, RenderTexture> snapshots = new Dictionary<PaintManager, RenderTexture>();
    readonly Dictionary<PaintManager, int> snapshotFrame = new Dictionary<PaintManager, int>();
    /// <summary>
    /// Updated only by full-size dabs, so runner and bead dabs don't shrink the stride FlowSegment
    /// derives from it.
    /// </summary>
    float lastRadiusPx = 32f;   // brush screen radius of the last full size dab
    /// <summary>
    /// Managers written since the last commit. As a set it lets RenderPainted and CommitPaint visit
    /// each one once however many dabs hit it.
    /// </summary>
    readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();
    readonly List<Runner> runners = new List<Runner>();

    // Positions where runs were spawned during the current stroke, used for spawn spacing.
    readonly List<Vector2> strokeSpawns = new List<Vector2>();
    /// <summary>
    /// Found or added by EnsureSourceDrain at the first press; TouchSource, SourceKeepAt and
    /// TickSourceDrain all go through it.
    /// </summary>
    StreakSourceDrain sourceDrain;
    int snapshotVersion;   // bumps per sub step WITHIN a frame so a later dab re-snapshots the layer the earlier dab sampled

    /// <summary>
    /// One fallen run. Its position is in screen pixels and its width is a fraction of the brush
    /// radius. Age and life are in seconds. A positive beading value marks the final bead phase.
    /// Fade is (1 − age/life)², and the color comes from the layer under the dab that spawned it.
    /// </summary>
    class Runner
    {
        public Vector2 pos;
        public float radiusScale;
        public float speedFactor;
        public float age;
        public float life;
        public int beading;
        public float fade;
        public float width;
        public Color color;
        public Vector2 prevPos;
    }

    /// <summary>
    /// Miss means no paintable surface under the point. NoFlow means a surface was hit but there is
    /// no usable downhill direction or pull. Only Painted lets callers touch the source, spawn
    /// runners or keep a runner alive.
    /// </summary>
    enum DabResult
    {
        Miss = 0,
        NoFlow = 1,
        Painted = 2,
    }

    /// <summary>
    /// Turning the tool off commits any unfinished stroke and runners before freeing the snapshots,
    /// so no stroke is left half painted.
    /// </summary>
    public void SetActive(bool on)
    {
        streakActive = on;
        if (paintInputBlocker != null) paintInputBlocker.streakToolActive = on;
        if (!on)
        {
            AbortRun();
            ReleaseSnapshots();
        }
    }

    public bool IsTapering()
    {
        // The check on strokePainting keeps runners that are still spawning under a held pointer
        // from counting as tapering.
        return runners.Count > 0 && !strokePainting;
    } // fallen runs still crawling on their own after the pointer's gone

    /// <summary>
    /// The order within a frame matters. Guards come first, then the navigation commit, then the
    /// press, drag or release input, then runner ticks and the source drain, and last a commit once
    /// everything has stopped.
    /// </summary>
    void Update()
    {
        if (!streakActive)
        {
            return;
        }

        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            AbortRun();
            return;
        }

        if (appManager == null || appManager.currentState != AppManager.AppState.Painting || paintEngine == null || layerManager == null)
        {
            AbortRun();
            return;
        }

        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }

        if (viewCamera == null)
        {
            return;
        }

        if (!PointerInput.HasDevice())
        {
            return;
        }

        // Capped at 0.1 s so a long hitch can't move runners, drain the source or drop the
        // cooldown by a huge amount in one tick.
        float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
        spawnCooldown -= dt;

        Vector2 screenPos = PointerInput.Position();
        bool camBlock = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool inMagic = orbitCamera != null && orbitCamera.IsInMagicArea(screenPos);

        // finger one still down while finger two adds navigation: commit the stroke, don't abort
        if (camBlock)
        {
            // Runners are cleared first because CommitPaint does not clear them; it clears
            // strokePainting, so the drag and release branches stay off until a new press.
            if (strokePainting || runners.Count > 0)
            {
                runners.Clear();
                CommitPaint();
                LockCamera(false);
            }
        }

        if (PointerInput.WasPressedThisFrame() && !camBlock && !inMagic && !IsPointerOverUI(screenPos))
        {
            // a new press finishes whatever the previous stroke left running
            if (!strokePainting && (runners.Count > 0 || paintedPms.Count > 0))
            {
                // Clearing the runners before committing ends the previous stroke's runs, so they
                // can't keep painting into the new stroke.
                runners.Clear();
                CommitPaint();
            }

            strokeSpawns.Clear();
            // Resets the drain's remembered spots for this stroke; EnsureSourceDrain also pushes
            // the current inspector thickness settings first.
            if (EnsureSourceDrain()) sourceDrain.BeginStroke();

            Vector2 ldir;
            float ldRad;
            // The press dab uses full fade and full radius, so it also sets lastRadiusPx for the
            // stride of the first drag segment.
            DabResult ld = FlowDab(screenPos, 1f, 1f, out ldir, out ldRad);
            // NoFlow still starts the stroke and locks the camera because a surface was hit; only
            // a Painted dab touches the source, may spawn a runner and refreshes the display.
            if (ld != DabResult.Miss)
            {
                strokePainting = true;
                lastPaintScreen = screenPos;
                LockCamera(true);
                if (ld == DabResult.Painted)
                {
                    TouchSource(screenPos, ldRad);
                    TrySpawn(screenPos, ldir, ldRad);
                    RenderPainted();
                }
            }
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            if (!camBlock)
            {
                FlowSegment(lastPaintScreen, screenPos);
                lastPaintScreen = screenPos;
                RenderPainted();
            }
        }
        else if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            // Lays the last segment up to the release point before ending the stroke, so a quick
            // flick isn't cut short.
            FlowSegment(lastPaintScreen, screenPos);
            lastPaintScreen = screenPos;
            RenderPainted();
            LockCamera(false);
            strokePainting = false;

            // Caps each runner's remaining life to the momentum time. Example: a runner aged 0.5 s
            // with life 2 s and 1 s of momentum ends at 1.5 s. Momentum of 0.01 s or less drops
            // all runners at once.
            float life = MomentumSeconds();
            if (life <= 0.01f)
            {
                runners.Clear();
            }
            else
            {
                for (int i = 0; i < runners.Count; i++)
                {
                    runners[i].life = Mathf.Min(runners[i].life, runners[i].age + life);
                }
            }
        }

        // Runners keep ticking after release, while the source drain only advances under a held,
        // unblocked stroke.
        TickRunners(dt);
        if (strokePainting && !camBlock) TickSourceDrain(dt);

        // The only place a finished stroke is committed on its own, and only after the last runner
        // has died.
        if (!strokePainting && runners.Count == 0 && paintedPms.Count > 0)
        {
            CommitPaint();
        }
    }

    // e.g. the tool was switched away mid stroke
    void OnDisable()
    {
        AbortRun();
        ReleaseSnapshots();
    }

    // Finish any unfinished stroke or fallen run, shared by SetActive and the dormant/state checks.
    void AbortRun()
    {
        runners.Clear();
        strokePainting = false;
        if (paintedPms.Count > 0)
        {
            CommitPaint();
        }
        LockCamera(false);
    }

    // Stride by whole pixels of stamp spacing, not by screen event, so a slow tick and a fast drag both lay the same dense
    // trail.
    void FlowSegment(Vector2 from, Vector2 to)
    {
        float stride = Mathf.Max(6f, lastRadiusPx * 0.5f);
        int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, stride)), 1, 1024);
        for (int i = 1; i <= steps; i++)
        {
            Vector2 sp = Vector2.Lerp(from, to, (float)i / steps);
            Vector2 dir;
            float rad;
            // Where the drain has already thinned the source the pull is weakened, but never below
            // 0.15 of full.
            float keep = Mathf.Max(0.15f, SourceKeepAt(sp));
            if (FlowDab(sp, keep, 1f, out dir, out rad) == DabResult.Painted)
            {
                TouchSource(sp, rad);
                TrySpawn(sp, dir, rad);
            }
        }
    }

    /// <summary>
    /// Pushes the thickness settings on every call, so inspector edits reach an existing drain; the
    /// minimum thin time is 0.02 s.
    /// </summary>
    bool EnsureSourceDrain()
    {
        if (sourceDrain == null)
        {
            sourceDrain = GetComponent<StreakSourceDrain>();
            if (sourceDrain == null) sourceDrain = gameObject.AddComponent<StreakSourceDrain>();
        }
        sourceDrain.minThickness = Mathf.Clamp01(sourceMinThickness);
        sourceDrain.thinSeconds = Mathf.Max(0.02f, sourceThinSeconds);
        return sourceDrain != null;
    }
    // Remember a touched spot of source paint; see StreakSourceDrain.
    void TouchSource(Vector2 screenPos, float radiusPx)
    {
        // With fading off nothing is remembered, so TickSourceDrain never erases anything.
        if (sourceFade <= 0.001f) return;
        if (!EnsureSourceDrain()) return;
        sourceDrain.Touch(screenPos, radiusPx);
    }
    float SourceKeepAt(Vector2 screenPos)
    {
        // 1 means keep the full pull, which is also the value before the drain exists.
        if (sourceFade <= 0.001f || sourceDrain == null) return 1f;
        return sourceDrain.KeepAt(screenPos);
    }
    // Once per frame the touched spots advance at the release speed and erase the source under them.
    void TickSourceDrain(float dt)
    {
        if (sourceFade <= 0.001f || sourceDrain == null) return;
        EnsureSourceDrain();   // inspector changes while dragging apply to the drain too
        bool changed = false;
        int n = sourceDrain.SpotCount();
        for (int i = 0; i < n; i++)
        {
            Vector2 c; float rad, dep;
            if (!sourceDrain.StepSpot(i, sourceFade, dt, out c, out rad, out dep)) continue;
            float bw = rad * Mathf.Max(0.1f, eraseRadiusFraction);
            EraseDab(c, bw, dep);
            changed = true;
        }
        if (changed) RenderPainted();
    }

    // The trail lays a fallen run every few steps under a spacing and cooldown gate.
    void TrySpawn(Vector2 dabPos, Vector2 dir, float radiusPx)
    {
        if (spawnCooldown > 0f) return;
        if (runners.Count >= Mathf.Max(1, maxRunners)) return;

        if (spawnSpacingRadii > 0f)
        {
            float minDist = radiusPx * spawnSpacingRadii;
            for (int i = 0; i < strokeSpawns.Count; i++)
            {
                if (Vector2.Distance(strokeSpawns[i], dabPos) < minDist) return;
            }
        }
        strokeSpawns.Add(dabPos);
        spawnCooldown = 1f / Mathf.Max(1f, spawnPerSecond);

        Vector2 perp = new Vector2(-dir.y, dir.x);
        Runner r = new Runner();
        r.pos = dabPos + perp * (Random.Range(-0.7f, 0.7f) * radiusPx);
        r.radiusScale = Random.Range(Mathf.Min(runnerRadiusMin, runnerRadiusMax), Mathf.Max(runnerRadiusMin, runnerRadiusMax));
        r.speedFactor = Random.Range(0.6f, 1.5f);
        r.age = 0f;
        r.life = Mathf.Max(0.1f, runLifeSeconds) * Random.Range(0.7f, 1.3f);
        r.prevPos = r.pos;
        r.width = r.radiusScale;
        r.fade = 1f;
        // The run carries the color of the layer under the last dab.
        if (dripDeposit)
        {
            if (!EnsureColorProbe()) return;
            if (!colorProbe.TryReadLayerPixel(lastDabRt, lastDabUv, out r.color)) return;
        }
        runners.Add(r);
    }

    bool EnsureColorProbe()
    {
        if (colorProbe == null) colorProbe = GetComponent<StreakColorProbe>();
        if (colorProbe == null) colorProbe = gameObject.AddComponent<StreakColorProbe>();
        return colorProbe != null;
    }

    // Age the runs, turn dying ones into beads, then move the live ones down the slope.
    void TickRunners(float dt)
    {
        if (runners.Count == 0) return;

        bool painted = false;
        for (int i = runners.Count - 1; i >= 0; i--)
        {
            Runner r = runners[i];
            // A depositing bead is one capsule stamp, and the runner is removed whether or not the
            // stamp landed.
            if (r.beading > 0 && dripDeposit)
            {
                if (DripBead(r)) painted = true;
                runners.RemoveAt(i);
            }
            else if (r.beading > 0)
            {
                Vector2 beadDir;
                float beadRad;
                // FlowDab clamps the radius scale to at most 1, so a 0.4 runner with beadScale 1.5
                // dabs at 0.6 of the brush, but a 0.8 runner only reaches full size.
                DabResult res = FlowDab(r.pos, 1f, r.radiusScale * Mathf.Max(0.1f, beadScale), out beadDir, out beadRad, true);
                if (res == DabResult.Painted) painted = true;
                r.beading--;
                if (res != DabResult.Painted || r.beading <= 0) runners.RemoveAt(i);
            }
            else
            {
                r.age += dt;
                float t = Mathf.Clamp01(r.age / Mathf.Max(0.001f, r.life));
                r.fade = (1f - t) * (1f - t);
                if (r.fade <= 0.02f)
                {
                    r.beading = Mathf.Max(1, beadFrames);
                }
                else
                {
                    // Width narrows linearly from the runner's scale toward tailThinning of it;
                    // with 0.45 at t = 0.5 it is about 0.725 of the scale.
                    r.width = r.radiusScale * Mathf.Lerp(1f, Mathf.Clamp01(tailThinning), t);
                }
            }
        }

        // Depositing runners move once per tick; smudging runners split the tick into sub steps,
        // each with a shorter pull.
        int subSteps = dripDeposit ? 1 : Mathf.Clamp(dripSubSteps, 1, 8);
        float stepScale = 1f / subSteps;
        for (int s = 0; s < subSteps; s++)
        {
            // Bumping the version before each later sub step makes SourceSnapshot copy the layer
            // again, so a sub step reads what the previous one wrote.
            if (s > 0) snapshotVersion++;
            for (int i = runners.Count - 1; i >= 0; i--)
            {
                Runner r = runners[i];
                if (r.beading > 0) continue;

                if (dripDeposit)
                {
                    Vector2 dripDir;
                    float dripRad;
                    // A runner is dropped as soon as its position no longer resolves to paintable,
                    // downhill-facing surface.
                    if (!DripAdvance(r, dt, out dripDir, out dripRad)) runners.RemoveAt(i);
                    else painted = true;
                    continue;
                }

                Vector2 dir;
                float rad;
                if (FlowDab(r.pos, r.fade, r.width, out dir, out rad, true, stepScale) != DabResult.Painted)
                {
                    runners.RemoveAt(i);
                    continue;
                }

                painted = true;
                // Example: radius 10 px, speed 9 radii/s, factor 1, 1/60 s and 3 sub steps give
                // 0.5 px. The cap 10 × 0.3 × fade / 3 is 1 px at full fade, so the step is held
                // down as the runner fades.
                float step = rad * Mathf.Max(0f, runSpeedRadiiPerSec) * r.speedFactor * dt / subSteps;
                float maxStep = rad * Mathf.Max(0f, pullRadiusFraction) * r.fade * stepScale;
                if (step > maxStep) step = maxStep;
                Vector2 side = new Vector2(-dir.y, dir.x);
                // Sideways wander of up to half the step keeps the path from being a straight
                // line.
                r.pos += dir * step + side * (Random.Range(-1f, 1f) * step * 0.5f);
            }
        }

        if (painted) RenderPainted();
    }

    /// <summary>
    /// Runs the same raycast, depth-lock, mesh, manager and layer chain as FlowDab and EraseDab,
    /// but returns the pieces so drip stamps can draw with them. Any failed step returns false.
    /// </summary>
    bool ResolveDab(Vector2 screenPos, out RaycastHit hit, out PaintManager pm, out RenderTexture rt,
        out Mesh mesh)
    {
        hit = default(RaycastHit);
        pm = null;
        rt = null;
        mesh = null;

        if (viewCamera == null || layerManager == null)
        {
            return false;
        }

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!(paintEngine != null
                ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
                : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())))
        {
            return false;
        }

        if (hit.triangleIndex < 0 || hit.collider == null)
        {
            return false;
        }

        // The depth lock may reject points outside the stroke's depth window, keeping paint from
        // jumping to surfaces in front or behind.
        if (!StrokeDepthLock.Gate(depthLock, hit.point,
                brushSettings != null ? brushSettings.radius : 0.5f))
        {
            return false;
        }

        mesh = GetHitMesh(hit);
        if (mesh == null)
        {
            return false;
        }

        GameObject hitGo = hit.collider.gameObject;
        // The submesh of the hit triangle picks the right manager when one object has several.
        int sub = SubMeshFromTriangle(mesh, hit.triangleIndex);
        pm = ResolvePaintManager(hitGo, sub);
        if (pm == null)
        {
            return false;
        }

        rt = layerManager.GetActiveLayerRenderTexture(pm);
        return rt != null;
    }

    // Move a depositing run one step down the slope and stamp a line of its color from the old to the new position.
    bool DripAdvance(Runner r, float dt, out Vector2 dir, out float rpx)
    {
        dir = Vector2.zero;
        rpx = 0f;

        RaycastHit hit;
        PaintManager pm;
        RenderTexture rt;
        Mesh mesh;
        if (!ResolveDab(r.pos, out hit, out pm, out rt, out mesh)) return false;
        if (!FlowScreenDir(hit.point, out dir)) return false;
        if (!EnsureProjectMaterial()) return false;

        rpx = Mathf.Max(2f, ScreenRadiusPx(hit.point) * Mathf.Clamp(r.width, 0.02f, 1f));
        float step = rpx * Mathf.Max(0f, runSpeedRadiiPerSec) * r.speedFactor * dt;
        step = Mathf.Min(step, rpx * Mathf.Max(0.25f, dripMaxStepRadii));

        Vector2 side = new Vector2(-dir.y, dir.x);
        Vector2 next = r.pos + dir * step + side * (Random.Range(-1f, 1f) * step * 0.5f);
        float t = Mathf.Clamp01(r.age / Mathf.Max(0.001f, r.life));
        float headWidth = rpx * Mathf.Lerp(1f, Mathf.Max(1f, dripHeadSwell), t * t);
        // The depth window grows with the step cap so a long step's capsule isn't clipped by the
        // world-distance gate around the hit point.
        float gateRadii = r.radiusScale * (Mathf.Max(0f, depthGateMargin) + Mathf.Max(0.25f, dripMaxStepRadii));

        // The line runs from the old position, at the carried width, to the new one, at the head
        // width; the old position is kept in prevPos afterwards.
        StampCapsule(hit, pm, rt, mesh, r.pos, next, rpx, headWidth, r.color, gateRadii, 1f);
        r.prevPos = r.pos;
        r.pos = next;
        return true;
    }

    // Stamp the final bead of a depositing run, stretched upward along the slope.
    bool DripBead(Runner r)
    {
        RaycastHit hit;
        PaintManager pm;
        RenderTexture rt;
        Mesh mesh;
        if (!ResolveDab(r.pos, out hit, out pm, out rt, out mesh)) return false;
        if (!EnsureProjectMaterial()) return false;

        float scale = Mathf.Max(0.1f, beadScale);
        float widthScale = Mathf.Clamp(r.width > 0f ? r.width : r.radiusScale, 0.02f, 1f);
        float tailWidth = Mathf.Max(2f, ScreenRadiusPx(hit.point) * widthScale);
        float beadWidth = tailWidth * scale;

        Vector2 top = r.pos;
        Vector2 dir;
        if (dripBeadStretch > 0.001f && FlowScreenDir(hit.point, out dir))
        {
            top = r.pos - dir * (beadWidth * Mathf.Max(0f, dripBeadStretch));
        }

        float gateRadii = widthScale * scale * (Mathf.Max(1f, depthGateMargin) + Mathf.Max(0f, dripBeadStretch));
        StampCapsule(hit, pm, rt, mesh, top, r.pos, tailWidth, beadWidth, r.color, gateRadii, Mathf.Clamp01(dripBeadGloss));
        return true;
    }

    // Draw a tapered line between two screen points onto the layer with the drip pass.
    void StampCapsule(RaycastHit hit, PaintManager pm, RenderTexture rt, Mesh mesh, Vector2 from, Vector2 to,
        float fromWidth, float toWidth, Color color, float gateRadii, float glossScale = 1f)
    {
        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vr = viewCamera.pixelRect;
        projectMaterial.SetMatrix("_CamVP", vp);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vr.x, vr.y, vr.width, vr.height));
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);
        projectMaterial.SetColor("_DripColor", color);
        projectMaterial.SetVector("_DripA", new Vector4(from.x, from.y, fromWidth, 0f));
        projectMaterial.SetVector("_DripB", new Vector4(to.x, to.y, toWidth, 0f));
        projectMaterial.SetFloat("_DripAlpha", Mathf.Clamp01(streakAmount));
        projectMaterial.SetFloat("_DripEdgePx", Mathf.Max(0.5f, dripEdgePx));
        projectMaterial.SetFloat("_DripGloss", Mathf.Clamp01(dripGloss) * Mathf.Clamp01(glossScale));
        projectMaterial.SetFloat("_DripRim", Mathf.Clamp01(dripRimDark));
        float settingsRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        projectMaterial.SetVector("_DabCenter", hit.point);
        // Gate radii are in brush radii: the settings radius times gateRadii, at least 0.05 of it.
        // A margin of zero or less sends 0.
        projectMaterial.SetFloat("_DabWorldRadius", depthGateMargin <= 0f ? 0f : settingsRadius * Mathf.Max(0.05f, gateRadii));

        // Keeps the submesh index inside the mesh's range even if the manager's value is out of
        // bounds.
        int subReq = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // DrawMeshNow renders into RenderTexture.active, so the layer is bound only for this draw
        // and the previous target is put back.
        RenderTexture prevRt = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(2);
        Graphics.DrawMeshNow(mesh, hit.collider.transform.localToWorldMatrix, subReq);
        RenderTexture.active = prevRt;
        if (rt.useMipMap) rt.GenerateMips();
        paintedPms.Add(pm);
    }

    /// <summary>
    /// Fade at zero or below returns NoFlow before any raycast. Otherwise the dab resolves surface,
    /// manager and layer, sizes itself in screen pixels, finds the downhill screen direction and
    /// draws pass 0 from a snapshot of the layer. The radius and direction come back through the
    /// out parameters for spawning and runner motion.
    /// </summary>
    DabResult FlowDab(Vector2 screenPos, float fade, float radiusScale, out Vector2 dir,
        out float dabRadiusPx, bool dripStyle = false, float pullScale = 1f)
    {
        dir = Vector2.zero;
        dabRadiusPx = 0f;
        if (fade <= 0f)
        {
            return DabResult.NoFlow;
        }

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!(paintEngine != null
                ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit hit)
                : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())))
        {
            return DabResult.Miss;
        }

        if (hit.triangleIndex < 0 || hit.collider == null)
        {
            return DabResult.Miss;
        }

        if (!StrokeDepthLock.Gate(depthLock, hit.point,
                brushSettings != null ? brushSettings.radius : 0.5f))
        {
            return DabResult.Miss;
        }

        GameObject hitGo = hit.collider.gameObject;
        Mesh mesh = GetHitMesh(hit);
        if (mesh == null)
        {
            return DabResult.Miss;
        }

        int sub = SubMeshFromTriangle(mesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, sub);
        if (pm == null)
        {
            return DabResult.Miss;
        }

        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null)
        {
            return DabResult.Miss;
        }

        float radiusPx = ScreenRadiusPx(hit.point);
        // Only full-size dabs update lastRadiusPx, so runner dabs don't shrink the stride of
        // FlowSegment.
        if (radiusScale >= 0.999f) lastRadiusPx = radiusPx;   // spawn spacing tracks the real brush
        // full size for the pointer's dabs, slimmer for the runners
        float radiusPxScaled = Mathf.Max(3f, radiusPx * Mathf.Clamp(radiusScale, 0.05f, 1f));
        // At least 3 px, and the scale is clamped to 0.05..1 of the brush.
        dabRadiusPx = radiusPxScaled;

        if (!FlowScreenDir(hit.point, out dir))
        {
            return DabResult.NoFlow;
        }

        // The pull: content one pull depth behind the stamp, wandering a little sideways,
        // so the dragged color is sampled and redeposited along the way.
        float pullPx = radiusPxScaled * Mathf.Max(0f, pullRadiusFraction) * fade;
        if (pullPx < 0.5f)
        {
            return DabResult.NoFlow;
        }

        pullPx *= Mathf.Clamp(pullScale, 0.05f, 1f);
        if (pullPx > radiusPxScaled)
        {
            pullPx = radiusPxScaled;
        }

        Vector2 pullDir = new Vector2(-dir.y, dir.x);
        // Downhill plus a random sideways share of up to wanderFraction, normalised and then
        // scaled back to the pull length.
        Vector2 smudgeDir = (dir + pullDir * Random.Range(-wanderFraction, wanderFraction)).normalized * pullPx;

        // Sample from a snapshot of the layer so the dab doesn't read what it is writing.
        RenderTexture snap = SourceSnapshot(pm, rt);
        // A missing snapshot counts as a miss, so runners relying on this dab are removed.
        if (snap == null) return DabResult.Miss;

        if (!EnsureProjectMaterial())
        {
            return DabResult.Miss;
        }

        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vr = viewCamera.pixelRect;

        float tw = Mathf.Max(1, rt.width);
        float th = Mathf.Max(1, rt.height);

        projectMaterial.SetTexture("_MainTex", snap);
        projectMaterial.SetVector("_TexelSize", new Vector4(1f / tw, 1f / th, tw, th));
        projectMaterial.SetMatrix("_CamVP", vp);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vr.x, vr.y, vr.width, vr.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPxScaled);
        // Runner dabs use the fixed drip hardness; pointer dabs derive hardness from
        // streakFalloff.
        projectMaterial.SetFloat("_BrushHardness", dripStyle ? Mathf.Clamp01(dripHardness) : HardnessFromFalloff());
        projectMaterial.SetVector("_SmudgeDir", new Vector4(smudgeDir.x, smudgeDir.y, 0f, 0f));
        // Runner dabs deposit at full strength regardless of their fade, since fade already
        // shortens their pull.
        projectMaterial.SetFloat("_Strength", DepositStrength(dripStyle ? 1f : fade));
        projectMaterial.SetFloat("_MaxPullUv", Mathf.Max(0.001f, maxPullUvFraction));
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);
        float settingsRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        projectMaterial.SetVector("_DabCenter", hit.point);
        // The depth window scales with the dab's own size: settings radius × radius scale (at
        // least 0.05) × margin.
        projectMaterial.SetFloat("_DabWorldRadius", depthGateMargin <= 0f ? 0f : settingsRadius * Mathf.Max(0.05f, radiusScale) * depthGateMargin);

        int subReq = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        RenderTexture prevRt = RenderTexture.active;
        RenderTexture.active = rt;

        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, hit.collider.transform.localToWorldMatrix, subReq);

        RenderTexture.active = prevRt;
        if (rt.useMipMap) rt.GenerateMips();
        paintedPms.Add(pm);
        // Remembered so a spawn right after this dab can read the layer color at the hit's texture
        // coordinate.
        lastDabRt = rt;
        lastDabUv = hit.textureCoord;
        return DabResult.Painted;
    }

    // Erase a round blob of the active layer at a screen position with one DrawMeshNow pass of the eraser pass.
    void EraseDab(Vector2 screenPos, float radiusPx, float strength)
    {
        if (strength <= 0f || radiusPx < 1f || viewCamera == null) return;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!(paintEngine != null
                ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit hit)
                : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())))
            return;
        if (hit.triangleIndex < 0 || hit.collider == null) return;
        if (!StrokeDepthLock.Gate(depthLock, hit.point,
                brushSettings != null ? brushSettings.radius : 0.5f))
            return;

        GameObject hitGo = hit.collider.gameObject;
        Mesh mesh = GetHitMesh(hit);
        if (mesh == null) return;

        int sub = SubMeshFromTriangle(mesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, sub);
        if (pm == null) return;

        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null) return;
        if (!EnsureProjectMaterial()) return;

        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vr = viewCamera.pixelRect;
        projectMaterial.SetMatrix("_CamVP", vp);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vr.x, vr.y, vr.width, vr.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", Mathf.Clamp01(eraseHardness));
        projectMaterial.SetFloat("_EraseStrength", Mathf.Clamp01(strength));
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);
        float settingsRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        projectMaterial.SetVector("_DabCenter", hit.point);
        // The erase window uses the full margin without a radius scale, unlike dabs.
        projectMaterial.SetFloat("_DabWorldRadius", depthGateMargin <= 0f ? 0f : settingsRadius * depthGateMargin);

        int subReq = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        RenderTexture prevRt = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(1);
        Graphics.DrawMeshNow(mesh, hit.collider.transform.localToWorldMatrix, subReq);
        RenderTexture.active = prevRt;
        if (rt.useMipMap) rt.GenerateMips();
        paintedPms.Add(pm);
    }

    // Screen direction of world down at a surface point.
    public bool FlowScreenDir(Vector3 worldPoint, out Vector2 dir)
    {
        dir = Vector2.zero;
        if (viewCamera == null)
        {
            return false;
        }

        float settingsRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 gravityWorld = Vector3.down * Mathf.Max(0.001f, settingsRadius);

        Vector3 s0 = viewCamera.WorldToScreenPoint(worldPoint);
        Vector3 s1 = viewCamera.WorldToScreenPoint(worldPoint + gravityWorld);
        if (s0.z <= 0f || s1.z <= 0f)
        {
            return false;
        }

        Vector2 d = new Vector2(s1.x - s0.x, s1.y - s0.y);
        if (d.magnitude < 1f)
        {
            return false;
        }
        dir = d.normalized;
        return true;
    }

    // Per dab strength, scaled by frame time so it behaves the same as at referenceFps.
    float DepositStrength(float fade)
    {
        float a = Mathf.Clamp01(streakAmount) * fade;
        float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
        return Mathf.Clamp01(a * dt * Mathf.Max(1f, referenceFps));
    }

    // how many seconds the runs may keep going after the pointer is released
    public float MomentumSeconds()
    {
        // Both factors are clamped, so the result is 0 to maxMomentumSeconds and never negative.
        return Mathf.Clamp01(streakMomentum) * Mathf.Max(0f, maxMomentumSeconds);
    }

    /// <summary>
    /// The version key packs the frame count and the low six bits of snapshotVersion. Example:
    /// frame 100 at version 2 gives 6402. Within the same key the cached copy is reused; otherwise
    /// the layer is blotted into it again. The copy is reallocated with the layer's descriptor when
    /// missing or when the layer's size changed.
    /// </summary>
    RenderTexture SourceSnapshot(PaintManager pm, RenderTexture rt)
    {
        int version = Time.frameCount * 64 + (snapshotVersion & 63);
        if (snapshots.TryGetValue(pm, out RenderTexture ex) && ex != null &&
            snapshotFrame.TryGetValue(pm, out int f) && f == version)
            return ex;

        bool resize = ex == null || ex.width != rt.width || ex.height != rt.height;
        if (resize)
        {
            if (ex != null) RenderTexture.ReleaseTemporary(ex);
            ex = RenderTexture.GetTemporary(rt.descriptor);
            snapshots[pm] = ex;
        }

        RenderTexture prevActive = RenderTexture.active;
        // Blit leaves its destination bound as the active target, so the previous one is restored
        // afterwards.
        Graphics.Blit(rt, ex);
        RenderTexture.active = prevActive;
        if (ex.useMipMap) ex.GenerateMips();
        snapshotFrame[pm] = version;
        return ex;
    }

    /// <summary>
    /// Returns every copy to the temporary pool and forgets the versions, so the next dab copies
    /// the layer afresh.
    /// </summary>
    void ReleaseSnapshots()
    {
        foreach (RenderTexture t in snapshots.Values)
            if (t != null) RenderTexture.ReleaseTemporary(t);
        snapshots.Clear();
        snapshotFrame.Clear();
    }

    float HardnessFromFalloff()
    {
        // Falloff 0 gives hardness 0.98, 0.5 gives 0.515 and 1 gives 0.05.
        return Mathf.Lerp(0.98f, 0.05f, Mathf.Clamp01(streakFalloff));
    }

    /// <summary>
    /// Projects the brush's world radius along the camera's right axis into screen pixels, with a
    /// floor of 4 px for very distant hits.
    /// </summary>
    float ScreenRadiusPx(Vector3 hitPoint)
    {
        float r = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 c = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 e = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * r);
        return Mathf.Max(4f, Vector2.Distance(c, e));
    }

    /// <summary>
    /// Only initialized managers are rendered; destroyed or uninitialized entries are skipped and
    /// stay in the set until commit.
    /// </summary>
    void RenderPainted()
    {
        foreach (PaintManager pm in paintedPms)
        {
            if (pm != null && pm.Initialized)
            {
                pm.Render();
            }
        }
    }

    // Single commit point for a stroke once no fallen runs are left.
    void CommitPaint()
    {
        bool seamFix = AutoSeamFixEnabled();
        foreach (PaintManager pm in paintedPms)
        {
            if (layerManager == null || pm == null)
            {
                continue;
            }

            if (seamFix)
            {
                RenderTexture fixRt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (fixRt != null && dilateMesh != null)
                {
                    PaintIn3D.CwDilate.Dilate(fixRt, dilateMesh, 0, UserPreferences.GetSeamFixSize());
                }
            }

            layerManager.CommitActiveLayer(pm);
        }
        paintedPms.Clear();
        strokePainting = false;
        strokeSpawns.Clear();
        ReleaseSnapshots();
    }

    bool AutoSeamFixEnabled()
    {
        // The seam-fix brush's own setting takes precedence; without that brush the stored
        // preference is used, defaulting to on.
        if (seamFixBrush != null)
        {
            return seamFixBrush.autoSeamFix;
        }
        return UserPreferences.GetAutoSeamFix(true);
    }

    void LockCamera(bool on)
    {
        // Writing only on a change stops repeated unlock calls from overwriting a block set
        // elsewhere while this tool is idle.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    bool EnsureProjectMaterial()
    {
        // Created lazily and kept for the component's life; OnDestroy destroys it.
        if (projectMaterial != null)
        {
            return true;
        }

        Shader shader = Shader.Find("Hidden/SMP/SmudgeBrushProject");
        if (shader == null)
        {
            Debug.LogError("[StreakBrushController] Shader 'Hidden/SMP/SmudgeBrushProject' not found. Add Assets/Resources/Shaders/SmudgeBrushProject.shader to the build (Always Included Shaders).");
            return false;
        }

        projectMaterial = new Material(shader);
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;

        // Set once here because no pass changes it afterwards.
        projectMaterial.SetFloat("_AlphaWeighted", 1f);
        return true;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            return false;
        }

        // Screen coordinates count y from the bottom and the panel counts from the top, so y is
        // flipped before the conversion.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    /// <summary>
    /// Among initialized managers on the hit object, a match on the submesh wins. Otherwise the
    /// first manager found on that object is used, and a result blocked by the engine yields null.
    /// </summary>
    PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null)
        {
            return null;
        }

        PaintManager active = null;
        PaintManager best = null;
        foreach (PaintManager p in paintEngine.activePaintManagers)
        {
            if (p == null || !p.Initialized || p.gameObject != hitGo)
            {
                continue;
            }

            if (p.SubMesh == submesh)
            {
                best = p;
                break;
            }

            if (active == null)
            {
                active = p;
            }
        }

        if (best == null)
        {
            best = active;
        }

        if (paintEngine.IsPaintBlocked(best))
        {
            return null;
        }

        return best;
    }

    /// <summary>
    /// Tries, in order, the mesh collider's mesh, a mesh filter on the same object, then a skinned
    /// renderer's shared mesh.
    /// </summary>
    static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null)
        {
            return null;
        }

        MeshCollider mc = hit.collider as MeshCollider;
        if (mc != null && mc.sharedMesh != null)
        {
            return mc.sharedMesh;
        }

        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
        {
            return mf.sharedMesh;
        }

        SkinnedMeshRenderer smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null)
        {
            return smr.sharedMesh;
        }

        return null;
    }

    /// <summary>
    /// Example: triangle 10 starts at index 30. With submesh 0 covering indices 0–23 and submesh 1
    /// covering 24–83, it falls in submesh 1. Meshes with a single submesh, or an index no range
    /// contains, return 0.
    /// </summary>
    static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1)
        {
            return 0;
        }

        int i = triangleIndex * 3;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            SubMeshDescriptor d = mesh.GetSubMesh(s);
            if (i >= d.indexStart && i < d.indexCount + d.indexStart)
            {
                return s;
            }
        }

        return 0;
    }

    void OnDestroy()
    {
        // Snapshots come from the temporary pool and the material is hidden and not saved, so both
        // must be freed here.
        ReleaseSnapshots();
        if (projectMaterial != null)
        {
            Destroy(projectMaterial);
        }
    }
}
