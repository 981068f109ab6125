namespace JalnoNor.PBR.Photo
{
    // Kind of a single tunable parameter.
    public enum PhotoParamKind { Float, Int, Bool, Enum, NullableFloat, FloatArray, IntArray, Header, MaskColor }
}
