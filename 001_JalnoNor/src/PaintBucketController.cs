using UnityEngine;

/// <summary>The paint bucket (flood fill) tool state the cursors read.</summary>
public class PaintBucketController : MonoBehaviour
{
    [Tooltip("True while the bucket tool is the current tool; the brush cursor hides and the crosshair shows.")]
    public bool bucketActive;
}
