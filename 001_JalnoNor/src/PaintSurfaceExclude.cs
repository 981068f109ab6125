/*
 * Declares an empty MonoBehaviour; it has no fields or behavior of its own.
 */
using UnityEngine;

public class PaintSurfaceExclude : MonoBehaviour
{
}
