using UnityEngine;

/// <summary>The jar a head photo is wrapped onto: its inner diameter, the wall height the label may use, and how far round the label goes.</summary>
public class HeadJarSpec
{
    public string name = "Custom";
    public float innerDiameterMm = 95f;
    public float usableHeightMm = 120f;
    /// <summary>How much of the circumference the label covers, in degrees.</summary>
    public float labelArcDegrees = 200f;

    public HeadJarSpec()
    {
    }

    public HeadJarSpec(string name, float innerDiameterMm, float usableHeightMm, float labelArcDegrees)
    {
        this.name = name;
        this.innerDiameterMm = innerDiameterMm;
        this.usableHeightMm = usableHeightMm;
        this.labelArcDegrees = labelArcDegrees;
    }

    public float RadiusMm
    {
        get { return innerDiameterMm * 0.5f; }
    }

    /// <summary>Length of the label strip along the wall, in millimetres.</summary>
    public float ArcLengthMm
    {
        get { return Mathf.PI * innerDiameterMm * labelArcDegrees / 360f; }
    }

    /// <summary>Clamps the numbers to a buildable jar (20..400 mm across, 20..500 mm tall, 10..360 degrees).</summary>
    public void Sanitize()
    {
        if (string.IsNullOrEmpty(name)) name = "Custom";
        innerDiameterMm = Mathf.Clamp(float.IsNaN(innerDiameterMm) ? 95f : innerDiameterMm, 20f, 400f);
        usableHeightMm = Mathf.Clamp(float.IsNaN(usableHeightMm) ? 120f : usableHeightMm, 20f, 500f);
        labelArcDegrees = Mathf.Clamp(float.IsNaN(labelArcDegrees) ? 200f : labelArcDegrees, 10f, 360f);
    }

    public HeadJarSpec Clone()
    {
        return new HeadJarSpec(name, innerDiameterMm, usableHeightMm, labelArcDegrees);
    }
}
