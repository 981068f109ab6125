/*
 * Places grid-snapped copies of prop models on a movable horizontal plane, lets the user select
 * and delete placed props, orbits and pans the camera, and exports everything under this object to
 * an FBX file. Start builds one thumbnail toggle per prop, and each toggle creates a floating
 * preview through SelectProp. Each frame, Update either toggles selection highlights on clicked
 * props or moves the preview to the cursor, stamping a copy on click, then applies camera input.
 * Only stamped copies become children of this object, so only they reach the export; the preview
 * and ground marker stay outside it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TriLibExporter.Samples
{
    public class DungeonBuilderSample : MonoBehaviour
    {
        /// <summary>
        /// Casts the cursor and focal-point rays; its own position is changed by OrbitCamera and
        /// middle-button panning.
        /// </summary>
        [SerializeField] private Camera _camera;
        /// <summary>
        /// Marker that follows the snapped cursor point and is parked far away while the pointer is
        /// over UI.
        /// </summary>
        [SerializeField] private Transform _groundPlane;
        /// <summary>
        /// Placement plane: starts at y = 0 with an upward normal and is shifted one unit per
        /// arrow-key press.
        /// </summary>
        private Plane _plane;
        private GameObject[] _props;
        /// <summary>
        /// Template toggle; Start clones it once per thumbnail and then destroys it.
        /// </summary>
        [SerializeField] private Toggle _propToggle;
        [SerializeField] private Button _exportButton;
        /// <summary>
        /// Floating preview that is never parented to this object, so it is left out of the export.
        /// </summary>
        private GameObject _selectedProp;
        private const float DragSesitivity = 10f;
        /// <summary>
        /// Used both as degrees per second of mouse orbit and as the fixed 90-degree step of the R
        /// rotation.
        /// </summary>
        private const float OrbitSensitivity = 90f;
        [SerializeField] private Toggle _selectObjectsToggle;
        [SerializeField] private Texture2D _selectionTexture;
        private bool _isSelecting;
        /// <summary>
        /// Placed props currently highlighted with _selectionTexture; Delete destroys all of them,
        /// and SetSelecting(false) unhighlights them.
        /// </summary>
        private List<GameObject> _selectedObjects = new List<GameObject>();

        public void ExportToFBX()
        {
            _exportButton.enabled = false;
            var exportPath = Application.temporaryCachePath + "/exported.fbx";
            // The whole hierarchy under this object is exported; OnExportComplete enables the
            // button again.
            AssetWriter.ExportToFile(gameObject, exportPath, null, OnExportComplete);
        }

        private void OnExportComplete(AssetWriterContext context)
        {
            _exportButton.enabled = true;
            ProcessUtil.RevealFile(context.FilePath);
        }

        private void SelectProp(int index, bool selected)
        {
            // Choosing a prop switches the selection-mode toggle off.
            _selectObjectsToggle.isOn = false;
            if (selected)
            {
                // Only one preview exists at a time: the previous one is destroyed before the new
                // one is created. A toggle turning off does nothing, so the current preview stays.
                if (_selectedProp != null)
                {
                    Destroy(_selectedProp);
                }

                _selectedProp = Instantiate(_props[index]);
            }
        }

        private void Start()
        {
            _plane = new Plane(Vector3.up, 0);
            _props = Resources.LoadAll<GameObject>("DungeonModels");
            var thumbnails = Resources.LoadAll<Texture2D>("DungeonThumbnails");
            for (var i = 0; i < thumbnails.Length; i++)
            {
                var toggleDuplicate = Instantiate(_propToggle);
                // The thumbnail goes on the toggle's first child, which must carry a RawImage.
                toggleDuplicate.transform.GetChild(0).GetComponent<RawImage>().texture = thumbnails[i];
                toggleDuplicate.transform.SetParent(_propToggle.transform.parent);
                // Copies the loop variable so each listener keeps its own index. Thumbnail i
                // selects _props[i], so both resource folders must line up by load order and
                // count.
                var index = i;
                toggleDuplicate.onValueChanged.AddListener(selected => SelectProp(index, selected));
            }

            Destroy(_propToggle.gameObject);
        }

        public void SetSelecting(bool value)
        {
            _isSelecting = value;
            // Leaving selection mode removes the highlight texture from every selected prop and
            // empties the list.
            if (!value)
            {
                foreach (var selectedObject in _selectedObjects)
                {
                    foreach (var renderer in selectedObject.GetComponentsInChildren<Renderer>())
                    {
                        renderer.material.mainTexture = null;
                    }
                }

                _selectedObjects.Clear();
            }
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Delete) && _selectedObjects.Count > 0)
            {
                foreach (var selectedObject in _selectedObjects)
                {
                    Destroy(selectedObject);
                }

                _selectedObjects.Clear();
            }

            // While the pointer is over UI, no placement, selection or camera input is handled.
            if (!EventSystem.current.IsPointerOverGameObject())
            {
                // Up and down arrows move the placement plane one unit in opposite directions,
                // changing the height at which props are placed.
                if (Input.GetKeyDown(KeyCode.UpArrow))
                {
                    _plane.Translate(Vector3.down);
                }
                else if (Input.GetKeyDown(KeyCode.DownArrow))
                {
                    _plane.Translate(Vector3.up);
                }

                var ray = _camera.ScreenPointToRay(Input.mousePosition);
                if (_isSelecting)
                {
                    if (Input.GetMouseButtonDown(0) && Physics.Raycast(ray, out var hit))
                    {
                        var selectedTransform = hit.collider.transform;
                        // Climbs from the hit collider to the direct child of this object, which
                        // is the stamped prop. If the root is reached first, Update returns, so
                        // the rest of this frame's input is skipped.
                        while (selectedTransform.parent != transform)
                        {
                            selectedTransform = selectedTransform.parent;
                            if (selectedTransform == null)
                            {
                                return;
                            }
                        }

                        var hitRenderers = selectedTransform.GetComponentsInChildren<Renderer>();
                        // A click toggles the prop's state: selected props lose the highlight
                        // texture and leave the list, and others gain it and join.
                        if (_selectedObjects.Contains(selectedTransform.gameObject))
                        {
                            foreach (var hitRenderer in hitRenderers)
                            {
                                hitRenderer.material.mainTexture = null;
                            }

                            _selectedObjects.Remove(selectedTransform.gameObject);
                        }
                        else
                        {
                            foreach (var hitRenderer in hitRenderers)
                            {
                                hitRenderer.material.mainTexture = _selectionTexture;
                            }

                            _selectedObjects.Add(selectedTransform.gameObject);
                        }
                    }
                }
                else
                {
                    if (_selectedProp != null)
                    {
                        if (_plane.Raycast(ray, out var enter))
                        {
                            var point = ray.GetPoint(enter);
                            // Snaps to whole units on X and Z, keeping the plane's height; for
                            // example, a hit at (2.6, 0, -1.4) becomes (3, 0, -1).
                            point.x = Mathf.Round(point.x);
                            point.z = Mathf.Round(point.z);
                            _selectedProp.transform.position = point;
                            if (Input.GetMouseButtonDown(0))
                            {
                                var propDuplicate = Instantiate(_selectedProp);
                                // The copy is parented with its world position kept, so it stays
                                // where it was placed and becomes part of the exported hierarchy.
                                propDuplicate.transform.SetParent(transform, true);
                            }

                            if (Input.GetKeyDown(KeyCode.R))
                            {
                                _selectedProp.transform.Rotate(Vector3.up, OrbitSensitivity);
                            }

                            _groundPlane.transform.position = point;
                        }
                    }

                    // Focal point is where the camera's forward ray meets the placement plane; if
                    // the ray misses, it falls back to the origin.
                    var focalPoint = Vector3.zero;
                    var ray2 = new Ray(_camera.transform.position, _camera.transform.forward);
                    if (_plane.Raycast(ray2, out var distance))
                    {
                        focalPoint = ray2.GetPoint(distance);
                    }

                    var deltaX = Input.GetAxis("Mouse X");
                    var deltaY = Input.GetAxis("Mouse Y");
                    if (Input.GetMouseButton(1))
                    {
                        // Horizontal mouse movement becomes degrees of yaw around the focal point,
                        // scaled by frame time.
                        var angle = deltaX * OrbitSensitivity * Time.deltaTime;
                        OrbitCamera(focalPoint, angle);
                    }

                    if (Input.GetMouseButton(2))
                    {
                        var dragX = -deltaX * DragSesitivity * Time.deltaTime;
                        var dragY = -deltaY * DragSesitivity * Time.deltaTime;
                        var cameraRight = _camera.transform.right;
                        // Cross(right, up) is the camera's forward direction flattened onto the
                        // ground, so vertical dragging pans horizontally instead of raising the
                        // camera.
                        var cameraUp = Vector3.Cross(cameraRight, Vector3.up);
                        var dragDistance = (cameraRight * dragX) + (cameraUp * dragY);
                        _camera.transform.position += dragDistance;
                    }
                }
            }
            else
            {
                if (_selectedProp != null)
                {
                    // Parks the preview and ground marker far out of view while the pointer is
                    // over UI.
                    _selectedProp.transform.position = new Vector3(10000, 10000, 10000);
                }

                _groundPlane.transform.position = new Vector3(10000, 10000, 10000);
            }
        }

        private void OrbitCamera(Vector3 focalPoint, float angle)
        {
            // Rotates the camera's offset from the focal point around world Y, so its height and
            // distance stay the same, then aims it at the point again.
            var swivel = _camera.transform.position - focalPoint;
            var swivelRot = Quaternion.Euler(0, angle, 0);
            swivel = swivelRot * swivel;
            _camera.transform.position = focalPoint + swivel;
            _camera.transform.LookAt(focalPoint);
        }
    }
}
