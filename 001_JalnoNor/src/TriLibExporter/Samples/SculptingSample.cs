/*
 * Sculpts and paints a sphere mesh under a camera that orbits and zooms around it. Start caches
 * the mesh arrays and builds lookups keyed by original vertex position, so that split seam
 * vertices move and shade together. It also creates the paint texture, the palette and the helper
 * render textures. Each frame, Update raycasts the mesh collider to place the brush. A held left
 * click then either blits paint into the texture using the world-position texture, or moves
 * vertices and refreshes the normals, the collider and the world-position texture. A click on the
 * palette picks the brush colour, and ExportToFBX makes the texture opaque before writing the
 * sphere.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Experimental.Rendering;
using UnityEngine.UI;

namespace TriLibExporter.Samples
{
    public class SculptingSample : MonoBehaviour
    {
        private const float MouseSensitivity = 90f;
        private const float ScrollSensitivity = 1f;
        private const int TextureHeight = 512;
        private const int TextureWidth = 512;
        private float _brushHardness;
        [SerializeField] private GameObject _brushSphere;
        [SerializeField] private Camera _camera;
        private float _cameraPitch;
        private float _cameraYaw;
        private float _brushSize = 0.2f;
        private float _brushStrength = 0.005f;
        private MeshCollider _collider;
        [SerializeField] private Image _colorImage;
        [SerializeField] private Material _dilateMaterial;
        [SerializeField] private Button _exportButton;
        /// <summary>
        /// Same size and format as _texture, so CopyTexture can move data between them in both
        /// directions.
        /// </summary>
        private RenderTexture _flipTexture;
        /// <summary>
        /// Blit target for the dilate pass, because UpdateWorldPosTexture cannot blit
        /// _worldPosTexture into itself.
        /// </summary>
        private RenderTexture _flipWorldPosTexture;
        private float _cameraDistance = 3f;
        [SerializeField] private Slider _hardnessSlider;
        private bool _isPainting;
        private Mesh _mesh;
        private MeshFilter _meshFilter;
        private MeshRenderer _meshRenderer;
        private Vector3[] _normals;
        /// <summary>
        /// Snapshot of the starting positions. The two dictionaries are keyed by these values, so
        /// lookups use _originalVertices[i] because _vertices changes while sculpting.
        /// </summary>
        private Vector3[] _originalVertices;
        [SerializeField] private Material _paintMaterial;
        [SerializeField] private RawImage _paletteImage;
        private Texture2D _paletteTexture;
        [SerializeField] private Slider _sizeSlider;
        [SerializeField] private GameObject _sphere;
        [SerializeField] private Slider _strengthSlider;
        private Texture2D _texture;
        private int[] _triangles;
        [SerializeField] private Slider _valueSlider;
        /// <summary>
        /// Original position mapped to every vertex index at that exact position, so seam
        /// duplicates share one smoothed normal.
        /// </summary>
        private Dictionary<Vector3, HashSet<int>> _vertexConnections;
        /// <summary>
        /// Original position mapped to indices reached by triangle edges from that position; the
        /// smoothing brush averages them.
        /// </summary>
        private Dictionary<Vector3, HashSet<int>> _vertexNeighbors;
        private Vector3[] _vertices;
        [SerializeField] private Material _worldPosMaterial;
        /// <summary>
        /// Float render texture of the surface drawn with _worldPosMaterial, given to the paint
        /// material as _WorldPosTex.
        /// </summary>
        private RenderTexture _worldPosTexture;

        public void ExportToFBX()
        {
            _exportButton.enabled = false;

            // Copies the texture to a flip texture and reads it back with full alpha
            var oldRenderTexture = RenderTexture.active;
            // ReadPixels reads from the active render texture, so the paint is first copied into
            // _flipTexture and made active.
            Graphics.CopyTexture(_texture, _flipTexture);
            RenderTexture.active = _flipTexture;
            _texture.ReadPixels(new Rect(0, 0, _texture.width, _texture.height), 0, 0);
            var pixels = _texture.GetPixels();
            for (var i = 0; i < pixels.Length; i++)
            {
                // Unpainted texels start with alpha 0 (see Start), so every alpha is forced to 1
                // to give the exported texture full opacity.
                pixels[i].a = 1f;
            }

            _texture.SetPixels(pixels);
            _texture.Apply();
            // Restores the previously active target, so later rendering is not redirected.
            RenderTexture.active = oldRenderTexture;

            // Exports the Model
            var exportPath = Application.temporaryCachePath + "/exported.fbx";
            AssetWriter.ExportToFile(_sphere, exportPath, null, OnExportComplete);
        }

        public void SetPainting(bool value)
        {
            _isPainting = value;
        }

        // Updates the color palette.
        public void UpdatePalette()
        {
            for (var y = 0; y < _paletteTexture.height; y++)
            {
                for (var x = 0; x < _paletteTexture.width; x++)
                {
                    // Despite the name, this value is the saturation: it rises from 0 at the
                    // bottom row to 255/256 at the top.
                    var alpha = Mathf.InverseLerp(0f, _paletteTexture.height, y);
                    // Hue follows x; for example, on the 256-wide palette, x = 128 gives hue 0.5.
                    // Brightness comes from the value slider, so the palette must be rebuilt when
                    // that slider changes.
                    var pixelColor = Color.HSVToRGB(Mathf.InverseLerp(0f, _paletteTexture.width, x), alpha, _valueSlider.value);
                    _paletteTexture.SetPixel(x, y, pixelColor);
                }
            }

            _paletteTexture.Apply();
        }

        // Adds a connection between vertices.
        private void AddNeighbor(Vector3 vertex, int neighborIndex)
        {
            if (!_vertexNeighbors.TryGetValue(vertex, out var neighbors))
            {
                neighbors = new HashSet<int>();
                _vertexNeighbors[vertex] = neighbors;
            }

            // A HashSet ignores duplicate neighbour indices from triangles that share an edge.
            neighbors.Add(neighborIndex);
        }

        // Calculates the weight of a vertex based on its distance to a point and its hardness.
        private float CalculateWeight(Vector3 vertex, Vector3 targetPoint, float falloffDistance, float hardness)
        {
            var distance = Vector3.Distance(vertex, targetPoint);
            var normalizedDistance = Mathf.Clamp01(distance / falloffDistance);
            // Cubic falloff: 1 at the brush centre, dropping to 0 at the brush radius.
            var soft = 1 - Mathf.Pow(normalizedDistance, 3);
            var hard = distance < falloffDistance ? 1 : 0;
            // Example: radius 0.2, distance 0.1 gives normalized 0.5, soft 1 − 0.125 = 0.875 and
            // hard 1. Hardness 0.5 then gives 0.9375. At or beyond the radius, both curves are 0,
            // so the weight is 0.
            return Mathf.Lerp(soft, hard, hardness);
        }

        private void OnExportComplete(AssetWriterContext context)
        {
            _exportButton.enabled = true;
            ProcessUtil.RevealFile(context.FilePath);
        }

        // Recalculates the normals of the mesh.
        private void RecalculateNormals()
        {
            for (var i = 0; i < _normals.Length; i++)
            {
                _normals[i] = Vector3.zero;
            }

            for (var i = 0; i < _triangles.Length; i += 3)
            {
                var index0 = _triangles[i];
                var index1 = _triangles[i + 1];
                var index2 = _triangles[i + 2];
                var v0 = _vertices[index0];
                var v1 = _vertices[index1];
                var v2 = _vertices[index2];
                // Each face contributes an unweighted unit normal, whatever its area.
                var crossProduct = Vector3.Cross(v1 - v0, v2 - v0);
                var normal = crossProduct.normalized;
                // The face normal goes to every index sharing the corner's original position, so
                // split seam vertices get identical normals and no crease appears.
                foreach (var normalIndex in _vertexConnections[_originalVertices[index0]])
                {
                    _normals[normalIndex] += normal;
                }

                foreach (var normalIndex in _vertexConnections[_originalVertices[index1]])
                {
                    _normals[normalIndex] += normal;
                }

                foreach (var normalIndex in _vertexConnections[_originalVertices[index2]])
                {
                    _normals[normalIndex] += normal;
                }
            }

            for (var i = 0; i < _normals.Length; i++)
            {
                // Normalizes the summed face normals; a vertex that received none stays zero.
                _normals[i] = _normals[i].normalized;
            }

            _mesh.normals = _normals;
        }

        private void Start()
        {
            _meshFilter = _sphere.GetComponent<MeshFilter>();
            _meshRenderer = _sphere.GetComponent<MeshRenderer>();
            _collider = _sphere.GetComponent<MeshCollider>();
            _mesh = _meshFilter.mesh;
            _vertices = _mesh.vertices;
            _normals = _mesh.normals;
            _triangles = _mesh.triangles;

            _originalVertices = new Vector3[_vertices.Length];
            // Keeps an independent copy, so sculpting _vertices leaves the dictionary keys intact.
            Array.Copy(_vertices, _originalVertices, _vertices.Length);

            _vertexConnections = new Dictionary<Vector3, HashSet<int>>();
            for (var i = 0; i < _vertices.Length; i++)
            {
                var vertexPosition = _vertices[i];
                // Positions are compared exactly, so only exactly equal coordinates are merged
                // into one entry.
                if (!_vertexConnections.ContainsKey(vertexPosition))
                {
                    _vertexConnections[vertexPosition] = new HashSet<int>();
                }

                _vertexConnections[vertexPosition].Add(i);
            }

            _vertexNeighbors = new Dictionary<Vector3, HashSet<int>>();
            for (var i = 0; i < _triangles.Length; i += 3)
            {
                // Each triangle adds one directed edge per corner (a to b, b to c, c to a), keyed
                // by the corner's position so seam duplicates pool their neighbours.
                AddNeighbor(_vertices[_triangles[i]], _triangles[i + 1]);
                AddNeighbor(_vertices[_triangles[i + 1]], _triangles[i + 2]);
                AddNeighbor(_vertices[_triangles[i + 2]], _triangles[i]);
            }

            _sizeSlider.value = _brushSize;
            _strengthSlider.value = _brushStrength;
            _hardnessSlider.value = _brushHardness;
            _paletteTexture = new Texture2D(256, 256);
            UpdatePalette();
            _paletteImage.texture = _paletteTexture;
            _texture = new Texture2D(TextureWidth, TextureHeight, GraphicsFormat.R8G8B8A8_UNorm, TextureCreationFlags.None);
            for (var y = 0; y < TextureHeight; y++)
            {
                for (var x = 0; x < TextureWidth; x++)
                {
                    // Starts white with alpha 0; the alpha 0 marks texels as unpainted until
                    // ExportToFBX forces it to 1.
                    _texture.SetPixel(x, y, new Color(1f, 1f, 1f, 0f));
                }
            }

            _texture.Apply();
            _flipTexture = new RenderTexture(_texture.width, _texture.height, 0, _texture.graphicsFormat);
            // Four 32-bit float channels hold world coordinates without clamping them to the 0–1
            // range.
            _worldPosTexture = new RenderTexture(_texture.width, _texture.height, 0, GraphicsFormat.R32G32B32A32_SFloat);
            _flipWorldPosTexture = new RenderTexture(_worldPosTexture.width, _worldPosTexture.height, 0, _worldPosTexture.graphicsFormat);
            UpdateWorldPosTexture();
            _meshRenderer.material.mainTexture = _texture;
        }

        private void Update()
        {
            // Sliders are read every frame, so UI changes take effect at once.
            _brushSize = _sizeSlider.value;
            _brushStrength = _strengthSlider.value;
            _brushHardness = _hardnessSlider.value;
            // Scale is the diameter, twice _brushSize, matching the radius used by CalculateWeight
            // and the paint shader.
            _brushSphere.transform.localScale = Vector3.one * _brushSize * 2f;
            if (!EventSystem.current.IsPointerOverGameObject())
            {
                var x = Input.GetAxis("Mouse X");
                var y = Input.GetAxis("Mouse Y");
                if (Input.GetMouseButton(1))
                {
                    _cameraYaw += x * MouseSensitivity * Time.deltaTime;
                    _cameraPitch -= y * MouseSensitivity * Time.deltaTime;
                    // Pitch is limited to ±90 degrees so the orbit cannot pass over the poles.
                    _cameraPitch = Mathf.Clamp(_cameraPitch, -90, 90);
                }

                var rotation = Quaternion.Euler(_cameraPitch, _cameraYaw, 0);
                _camera.transform.position = _sphere.transform.position - (rotation * Vector3.forward * _cameraDistance);
                _camera.transform.LookAt(_sphere.transform.position);
                // Zoom changes after the camera has been placed, so it appears on the next frame,
                // within 2 to 10 units.
                _cameraDistance -= Input.mouseScrollDelta.y * ScrollSensitivity;
                _cameraDistance = Mathf.Clamp(_cameraDistance, 2f, 10f);
                var ray = _camera.ScreenPointToRay(Input.mousePosition);
                // The ray reaches as far as the camera's clip range.
                if (_collider.Raycast(ray, out var hit, _camera.farClipPlane - _camera.nearClipPlane))
                {
                    _brushSphere.transform.position = hit.point;
                    // Aims the brush sphere's forward axis into the surface along the inverted hit
                    // normal.
                    _brushSphere.transform.forward = -hit.normal;
                    if (Input.GetMouseButton(0))
                    {
                        if (_isPainting)
                        {
                            _paintMaterial.SetTexture("_WorldPosTex", _worldPosTexture);
                            _paintMaterial.SetVector("_BrushPos", hit.point);
                            _paintMaterial.SetColor("_BrushColor", _colorImage.color);
                            _paintMaterial.SetFloat("_BrushSize", _brushSize);
                            _paintMaterial.SetFloat("_BrushHardness", _brushHardness);
                            _paintMaterial.SetFloat("_BrushStrength", _brushStrength);
                            // Seeds _flipTexture with the current paint, the material draws the
                            // stroke into it, and the copy back makes the result visible on the
                            // sphere.
                            Graphics.CopyTexture(_texture, _flipTexture);
                            Graphics.Blit(null, _flipTexture, _paintMaterial);
                            Graphics.CopyTexture(_flipTexture, _texture);
                        }
                        else
                        {
                            // Every vertex is tested on each frame of a stroke; vertices with
                            // weight 0 are left unchanged.
                            for (var i = 0; i < _vertices.Length; i++)
                            {
                                var vertex = _vertices[i];
                                var weight = CalculateWeight(vertex, hit.point, _brushSize, _brushHardness);
                                if (weight > 0f)
                                {
                                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                                    {
                                        // Shift pulls vertices inward along the hit normal. With
                                        // strength 0.005 and weight 1, that is 0.005 units per
                                        // frame.
                                        vertex -= hit.normal * weight * _brushStrength;
                                    }
                                    else if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                                    {
                                        // Alt smooths each vertex toward the average of its edge
                                        // neighbours, by a fraction equal to weight × strength.
                                        if (_vertexNeighbors.TryGetValue(_originalVertices[i], out var neighbors))
                                        {
                                            var averageNeighbor = Vector3.zero;
                                            foreach (var neighborIndex in neighbors)
                                            {
                                                averageNeighbor += _vertices[neighborIndex];
                                            }

                                            averageNeighbor /= neighbors.Count;
                                            vertex = Vector3.Lerp(vertex, averageNeighbor, weight * _brushStrength);
                                        }
                                    }
                                    else
                                    {
                                        // With no modifier key, vertices are pushed outward along
                                        // the hit normal.
                                        vertex += hit.normal * weight * _brushStrength;
                                    }

                                    _vertices[i] = vertex;
                                }
                            }

                            _mesh.vertices = _vertices;
                            RecalculateNormals();
                            _mesh.RecalculateBounds();
                            // Passing false keeps the CPU copy of the mesh readable for the next
                            // stroke.
                            _mesh.UploadMeshData(false);
                            // Assigning the mesh again makes the collider use the new shape for
                            // later raycasts.
                            _collider.sharedMesh = _mesh;
                            // Redraws the world positions so that painting stays aligned with the
                            // sculpted surface.
                            UpdateWorldPosTexture();
                        }
                    }
                }
                else
                {
                    // Parks the brush sphere out of view when the cursor is not over the mesh.
                    _brushSphere.transform.position = new Vector3(0, -1000, 0);
                }
            }
            else if (Input.GetMouseButtonDown(0))
            {
                // A null camera is passed for the screen-to-rectangle conversion, which matches a
                // screen-space overlay canvas.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_paletteImage.rectTransform, Input.mousePosition, null, out var localPoint))
                {
                    var rectWidth = _paletteImage.rectTransform.rect.width;
                    var rectHeight = _paletteImage.rectTransform.rect.height;
                    // Local coordinates are measured from the pivot, so adding width × pivot moves
                    // the origin to the rectangle's corner. Example: width 200, pivot 0.5, local x
                    // = −50 gives 50, then 0.25.
                    var offsetPivotX = localPoint.x + (rectWidth * _paletteImage.rectTransform.pivot.x);
                    var offsetPivotY = localPoint.y + (rectHeight * _paletteImage.rectTransform.pivot.y);
                    var normalizedX = offsetPivotX / rectWidth;
                    var normalizedY = offsetPivotY / rectHeight;
                    // Clicks outside the palette rectangle leave the brush colour unchanged.
                    if (normalizedX is < 0f or > 1f || normalizedY is < 0f or > 1f) return;
                    normalizedX = Mathf.Clamp01(normalizedX);
                    normalizedY = Mathf.Clamp01(normalizedY);
                    _colorImage.color = _paletteTexture.GetPixelBilinear(normalizedX, normalizedY);
                }
            }
        }

        // Updates the World POS texture;
        private void UpdateWorldPosTexture()
        {
            var oldTargetTexture = RenderTexture.active;
            RenderTexture.active = _worldPosTexture;
            // Clears colour and depth, so texels not covered by the mesh end up at zero.
            GL.Clear(true, true, Color.clear);
            _worldPosMaterial.SetPass(0);
            Graphics.DrawMeshNow(_mesh, _sphere.transform.localToWorldMatrix);
            // Restores the previous target before the dilate blit.
            RenderTexture.active = oldTargetTexture;
            _dilateMaterial.mainTexture = _worldPosTexture;
            // Runs the dilate material from _worldPosTexture into the flip texture, then copies
            // the result back, because one texture cannot be both the source and the target of a
            // blit.
            Graphics.Blit(_worldPosTexture, _flipWorldPosTexture, _dilateMaterial);
            Graphics.CopyTexture(_flipWorldPosTexture, _worldPosTexture);
        }
    }
}
