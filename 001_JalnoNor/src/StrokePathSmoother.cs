/*
 * Smooths stroke input with uniform Catmull-Rom curves over a sliding window of four control
 * points and their pressures. Each AddPoint shifts the window and appends interpolated points for
 * the span between the middle two points into the caller's list. Flush emits the last span ending
 * on the final input. The first point after a flush, or before any stroke, only seeds the window.
 */
using System.Collections.Generic;
using UnityEngine;

public class StrokePathSmoother:MonoBehaviour
{
    public struct PathPoint
    {
        public Vector2 pos;
        public float pressure;
    }

    /// <summary>
    /// Target spacing in pixels between emitted points, floored at 0.5. maxPointsPerSpan caps the
    /// count per span.
    /// </summary>
    public float maxSubdivisionPx=3f;
    public int maxPointsPerSpan=64;
    Vector2 cp0;
    Vector2 cp1;
    Vector2 cp2;
    Vector2 cp3;
    float pr1;
    float pr2;
    float pr3;
    int count=0;
    bool flushed=true;

    public void Begin(Vector2 pos,float pressure)
    {
        cp0=pos;
        cp1=pos;
        cp2=pos;
        cp3=pos;
        pr1=pressure;
        pr2=pressure;
        pr3=pressure;
        count=1;
        flushed=false;
    }

    /// <summary>
    /// The window starts as four copies of the first point, so the first AddPoint gives a
    /// zero-length span and emits nothing. The second emits the curve from the first input to the
    /// second.
    /// </summary>
    public void AddPoint(Vector2 pos,float pressure,List<PathPoint> into)
    {
        if((count==0)||flushed)
        {
            Begin(pos,pressure);

            return;
        }

        cp0=cp1;
        cp1=cp2;
        pr1=pr2;
        cp2=cp3;
        pr2=pr3;
        cp3=pos;
        pr3=pressure;

        count++;

        EmitSpan(into);
    }

    /// <summary>
    /// Fewer than two points emits nothing. Shifting without a new point repeats the last input as
    /// the end control point, so the curve ends exactly on it.
    /// </summary>
    public void Flush(List<PathPoint> into)
    {
        if(flushed||(count<2))
        {
            flushed=true;

            return;
        }

        flushed=true;
        cp0=cp1;
        cp1=cp2;
        pr1=pr2;
        cp2=cp3;
        pr2=pr3;

        EmitSpan(into);
    }

    void EmitSpan(List<PathPoint> into)
    {
        if(into==null)
        {
            return;
        }

        float span=Vector2.Distance(cp1,cp2);

        if(span<0.01f)
        {
            return;
        }

        int grain=Mathf.Max(1,maxPointsPerSpan);
        // A 10 px span at 3 px gives ceil(3.33) = 4 segments, t = 0.25, 0.5, 0.75, 1.
        int segs=Mathf.Clamp(Mathf.CeilToInt(span/Mathf.Max(0.5f,maxSubdivisionPx)),1,grain);

        // Starting at i=1 skips the span start, which the previous span already emitted. Pressure
        // is linear from pr1 to pr2.
        for(int i=1;i<=segs;i++)
        {
            float t=(float)i/segs;
            PathPoint p;
            p.pos=CatmullRom(cp0,cp1,cp2,cp3,t);
            p.pressure=Mathf.Lerp(pr1,pr2,t);

            into.Add(p);
        }
    }

    /// <summary>
    /// Uniform Catmull-Rom: t=0 gives p1 and t=1 gives p2, while p0 and p3 only shape the tangents.
    /// </summary>
    public static Vector2 CatmullRom(Vector2 p0,Vector2 p1,Vector2 p2,Vector2 p3,float t)
    {
        float t2=t*t;
        float t3=t2*t;

        return 0.5f*((2f*p1)+((p2-p0)*t)+((2f*p0-5f*p1+4f*p2-p3)*t2)+((3f*p1-3f*p2+p3-p0)*t3));
    }
}
