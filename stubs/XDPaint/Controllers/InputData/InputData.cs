// Stand-in for the XDPaint package (XDPaint.Controllers.InputData): one pointer input sample.
using UnityEngine;

namespace XDPaint.Controllers.InputData
{
    /// <summary>Device an input sample came from.</summary>
    public enum InputSource
    {
        Mouse
    }

    /// <summary>A pointer sample: ray, screen position, pressure, source and finger.</summary>
    public class InputData
    {
        public InputData(Ray ray, Vector3 screenPosition, float pressure, InputSource inputSource, int fingerId)
        {
            Ray = ray;
            ScreenPosition = screenPosition;
            Pressure = pressure;
            InputSource = inputSource;
            FingerId = fingerId;
        }

        public Ray Ray { get; }
        public Vector3 ScreenPosition { get; }
        public float Pressure { get; }
        public InputSource InputSource { get; }
        public int FingerId { get; }
    }
}
