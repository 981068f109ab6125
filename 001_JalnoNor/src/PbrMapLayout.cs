/// <summary>
/// How an imported metallic/roughness/occlusion map set packs its channels: glTF (occlusion R,
/// roughness G, metallic B) or Unity's Standard layout (metallic R, occlusion G, smoothness A).
/// </summary>
public enum PbrMapLayout
{
    Unity,
    Gltf,
}
