/*
 * Loads a depth network file into an inference worker and turns prepared RGBA images into
 * grayscale depth maps. EnsureLoaded gates both Infer and RunDiagnostic: it picks a path (the
 * settings path, or one found by FindDefaultModel), loads the model, records its first input and
 * output tensor names and creates a CPU or GPU-compute Worker. Both callers then go through Run,
 * which builds a 1x3xsize x size tensor, schedules it and reads back the output. lastDetail
 * carries the latest failure text into reports, and Unload resets the worker and every reported
 * field together.
 */
using JalnoNor.PBR.Photo;
using Unity.InferenceEngine;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace JalnoNor.PBR
{
    /// <summary>Runs the depth network at runtime through Unity.InferenceEngine.</summary>
    public class PhotoDepthModel : MonoBehaviour
    {
        /// <summary>The model file. Relative to <see cref="Application.streamingAssetsPath"/>.</summary>
        public string modelFileName = "Models/depth.sentis";

        public StatusBarController statusBar;
        /// <summary>
        /// Only honoured when the system supports compute shaders; otherwise ChooseBackend falls
        /// back to CPU.
        /// </summary>
        public bool preferGpu = false;

        public string activeBackend = "none";
        public string modelInputName = "";
        public string modelOutputName = "";
        /// <summary>
        /// Set before any load try, so a missing file also counts; while true with no worker,
        /// EnsureLoaded returns false until Reload clears it.
        /// </summary>
        public bool loadAttempted = false;
        public string lastDetail;

        Worker worker;
        /// <summary>
        /// Path the current worker came from; compared with an explicit settings path to notice
        /// that settings now name a different file. Null whenever no worker exists.
        /// </summary>
        string loadedFromPath;

        public bool IsAvailable() { return worker != null; }

        public string StatusText()
        {
            return IsAvailable() ? "Depth: ON" : "Depth: OFF (model not loaded)";
        }

        public string StatusDetail()
        {
            if (IsAvailable()) return "Object photos are measured for real shape.";
            return "Object photos fall back to estimating shape from brightness, which is wrong for anything lit from the side. Add a depth model file to fix it.";
        }

        /// <summary>Drop the current model and try again (the Menu's Reload button).</summary>
        public void Reload()
        {
            // Unloading and then clearing loadAttempted is what lets EnsureLoaded try again; null
            // makes it search StreamingAssets rather than reuse a settings path.
            Unload();
            loadAttempted = false;
            EnsureLoaded(null);
        }

        /// <summary>Load the model if it is not loaded yet. <paramref name="explicitPath"/> comes from
        /// the settings file so a project can point at its own copy; null means find one ourselves.
        /// Returns whether a worker is now available.</summary>
        public bool EnsureLoaded(string explicitPath)
        {
            bool explicitPathRequested = !string.IsNullOrEmpty(explicitPath);
            // An explicit path that matches loadedFromPath falls through to the worker check and
            // returns true without reloading.
            if (explicitPathRequested && loadedFromPath != explicitPath)
            {
                // Settings moved to a different file: let go of the old one.
                Unload();
            }
            else if (worker != null)
            {
                return true;
            }
            else if (loadAttempted)
            {
                return false; // already failed once; do not spam every frame
            }

            // Marked before the file check so a missing file is not looked up again on the next
            // call.
            loadAttempted = true;

            string path = explicitPathRequested ? explicitPath : FindDefaultModel();
            if (path == null || !System.IO.File.Exists(path))
            {
                lastDetail = explicitPathRequested ? "no model file at " + explicitPath : "no model file found under " + Application.streamingAssetsPath;
                return false;
            }

            try
            {
                Model model = ModelLoader.Load(path);
                if (model == null)
                {
                    lastDetail = "the model file could not be read";
                    return false;
                }

                // Names are read before the worker exists; RunDiagnostic compares them with
                // pixel_values and predicted_depth.
                ReadTensorNames(model);

                // The CPU backend is used whenever the GPU is not wanted or not usable.
                BackendType backend = ChooseBackend();
                worker = new Worker(model, backend);
                activeBackend = backend.ToString();
                loadedFromPath = path;
                lastDetail = null;

                return true;
            }
            catch (System.Exception e)
            {
                // Clears anything set before the exception; loadAttempted stays true, so later
                // calls return false instead of retrying.
                Unload();
                lastDetail = e.Message;
                Debug.LogWarning("[PhotoMaterial] Depth model could not be loaded. Details: " + e.Message);
                return false;
            }
        }

        /// <summary>Returns the depth map for a prepared image, or null when depth is off, unavailable
        /// or fails.</summary>
        public PhotoImageGray Infer(PhotoImageRGBA prepared, PhotoDepthParams p)
        {
            if (prepared == null) return null;
            // Only mode "model" runs the network; null parameters or any other mode return null so
            // the caller uses its own estimate.
            if (p == null || p.mode != "model") return null;
            if (!EnsureLoaded(p.modelPath)) return null;

            // A size of zero or less becomes 518, the same square size RunDiagnostic uses.
            int size = p.size > 0 ? p.size : 518;

            try
            {
                float[] raw;
                int outW, outH;
                if (!Run(prepared, size, out raw, out outW, out outH)) return null;
                // The raw output is resized back to the prepared image's own width and height.
                return PhotoDepthPreprocess.FromModelOutput(raw, outW, outH, prepared.w, prepared.h);
            }
            catch (System.Exception e)
            {
                lastDetail = e.Message;
                Debug.LogWarning("[PhotoMaterial] Depth estimation failed, using surface estimation instead. Details: " + e.Message);
                return null;
            }
        }

        /// <summary>Runs the pipeline on a synthetic sphere and reports whether it actually produced
        /// anything real.</summary>
        public PhotoDepthReport RunDiagnostic()
        {
            var report = new PhotoDepthReport();
            if (!EnsureLoaded(null))
            {
                report.available = false;
                report.modelPath = loadedFromPath;
                report.error = lastDetail;
                return report;
            }

            report.available = true;
            report.backend = activeBackend;
            report.modelPath = loadedFromPath;
            report.inputName = modelInputName;
            report.outputName = modelOutputName;
            report.namesMatch = modelInputName == "pixel_values" && modelOutputName == "predicted_depth";

            PhotoImageRGBA sphere;
            PhotoImageGray truth;
            // The sphere image comes with its known depth, so the estimate can be scored against
            // truth instead of just checked for non-null output.
            PhotoDepthProbe.BuildSphere(true, out sphere, out truth);

            try
            {
                // Timing covers only Run, that is preprocessing, inference and download, not the
                // conversion at FromModelOutput.
                var stopwatch = Stopwatch.StartNew();
                float[] raw;
                int outW, outH;
                if (!Run(sphere, 518, out raw, out outW, out outH))
                {
                    // Run can return false without setting lastDetail (for example a zero-sized
                    // output), so a generic message is used then.
                    report.error = lastDetail ?? "the model returned nothing";
                    return report;
                }
                stopwatch.Stop();
                report.milliseconds = stopwatch.Elapsed.TotalMilliseconds;
                report.outputShape = "(" + outH + ", " + outW + ")";

                // Resized to 256x256 so it can be compared with the truth map from BuildSphere.
                PhotoImageGray estimated = PhotoDepthPreprocess.FromModelOutput(raw, outW, outH, 256, 256);
                // These two numbers decide Passed: correlation at least 0.90 and asymmetry at most
                // 0.10.
                report.correlation = PhotoDepthProbe.Correlation(estimated, truth);
                report.asymmetry = PhotoDepthProbe.LeftRightAsymmetry(estimated);
            }
            catch (System.Exception exception)
            {
                report.error = exception.Message;
            }

            return report;
        }

        [ContextMenu("Check Depth Model")]
        public void CheckDepthModel()
        {
            PhotoDepthReport report = RunDiagnostic();
            string summary = report.Summary();
            // A name mismatch only adds detail to the message; it does not make the check fail.
            if (report.available && !report.namesMatch)
            {
                summary += " Details: expected pixel_values/predicted_depth, found " + report.inputName + "/" + report.outputName + ".";
            }
            if (report.Passed())
                Debug.Log("[PhotoMaterial] " + summary);
            else
                Debug.LogWarning("[PhotoMaterial] " + summary);
            if (statusBar != null) statusBar.SetStatus(summary);
        }

        bool Run(PhotoImageRGBA src, int size, out float[] raw, out int outW, out int outH)
        {
            raw = null;
            outW = 0;
            outH = 0;
            if (worker == null) return false;

            float[] nchw = PhotoDepthPreprocess.ToNCHW(src, size);
            if (nchw == null) return false;

            // ToNCHW must supply 3*size*size values; at size 518 that is 804,972 floats, channels
            // first.
            var input = new Tensor<float>(new TensorShape(1, 3, size, size), nchw, 0);
            try
            {
                // The finally block disposes the input tensor on every path out, including the
                // early returns and exceptions.
                worker.Schedule(input);
                Tensor<float> output = worker.PeekOutput() as Tensor<float>;
                if (output == null)
                {
                    lastDetail = "the model returned a tensor this does not understand";
                    return false;
                }

                TensorShape shape = output.shape;
                if (shape.rank < 2)
                {
                    lastDetail = "the model returned a depth map with no width or height";
                    return false;
                }
                // The last two dimensions are taken as height and width whatever the rank, so (1,
                // 518, 518) and (518, 518) both give 518x518.
                outH = shape[shape.rank - 2];
                outW = shape[shape.rank - 1];
                if (outW < 1 || outH < 1) return false;

                // Read back as a flat float array.
                raw = output.DownloadToArray();
                // Accepted only when at least one full outW*outH plane came back.
                return raw != null && raw.Length >= outW * outH;
            }
            finally
            {
                input.Dispose();
            }
        }

        void ReadTensorNames(Model model)
        {
            modelInputName = "";
            modelOutputName = "";
            try
            {
                // Only the first input and first output are recorded; models with more are
                // reported by those alone.
                if (model.inputs != null && model.inputs.Count > 0) modelInputName = model.inputs[0].name;
                if (model.outputs != null && model.outputs.Count > 0) modelOutputName = model.outputs[0].name;
            }
            catch (System.Exception e)
            {
                lastDetail = e.Message;
            }
        }

        BackendType ChooseBackend()
        {
            bool gpuUsable = preferGpu && SystemInfo.supportsComputeShaders;
            return gpuUsable ? BackendType.GPUCompute : BackendType.CPU;
        }

        void Unload()
        {
            if (worker != null)
            {
                worker.Dispose();
                worker = null;
            }
            loadedFromPath = null;
            activeBackend = "none";
            modelInputName = "";
            modelOutputName = "";
        }

        void OnDestroy() { Unload(); }

        /// <summary>Looks for a model under StreamingAssets: the configured name first, then common
        /// names, then any .sentis file in the folder.</summary>
        public string FindDefaultModel()
        {
            string root = Application.streamingAssetsPath;
            // Tried in order: the configured name, then depth.sentis at the root, then two .onnx
            // locations that are only noted and skipped.
            string[] direct = new string[]
            {
                System.IO.Path.Combine(root, modelFileName),
                System.IO.Path.Combine(root, "depth.sentis"),
                System.IO.Path.Combine(root, "Models/depth.onnx"),
                System.IO.Path.Combine(root, "depth.onnx"),
            };
            for (int i = 0; i < direct.Length; i++)
            {
                if (System.IO.File.Exists(direct[i]))
                {
                    if (direct[i].EndsWith(".onnx"))
                    {
                        // The search continues after this note, so a later match or the folder
                        // scan can still return a file while lastDetail keeps this text.
                        lastDetail = "found an .onnx, which cannot be read at runtime - select it in the editor and use Serialize to StreamingAssets";
                        continue;
                    }
                    return direct[i];
                }
            }

            // Fall back to any .sentis in the folder rather than insisting on one exact name.
            try
            {
                // Recursive search; found[0] is whichever file the directory listing returns
                // first, since nothing sorts the list.
                string[] found = System.IO.Directory.GetFiles(root, "*.sentis", System.IO.SearchOption.AllDirectories);
                if (found != null && found.Length > 0) return found[0];
            }
            catch (System.Exception e)
            {
                lastDetail = e.Message;
            }
            return null;
        }
    }
}
