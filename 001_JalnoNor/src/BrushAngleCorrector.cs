/*
 * Each frame while enabled, casts a ray from the pointer through the main camera onto the paint
 * raycast layers, takes the hit triangle's world positions and first UV channel, and solves for
 * the world directions of +U and +V on that triangle. The on-screen angle of +V is compared with
 * the on-screen angle of world up flattened onto the surface. Their difference, plus the user
 * offset, goes to every initialized paint manager as the brush RenderAngle. Mesh arrays are cached
 * per shared mesh until the mesh changes or ClearCache runs. A separate path swaps the brush
 * texture for a horizontally flipped copy it owns and destroys.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using XDPaint;

public class BrushAngleCorrector:MonoBehaviour
{
    public PaintEngine paintEngine;
    /// <summary>
    /// Degrees added after the computed correction and before it is wrapped into [0, 360).
    /// </summary>
    public float userRotationOffset=0f;
    public bool correctionEnabled=false;
    public bool debugLogging=false;
    /// <summary>
    /// The last* fields hold the most recent successful frame's results for inspection and keep
    /// their defaults until the first valid hit.
    /// </summary>
    public float lastCorrectionAngle=0f;
    public bool lastIsMirrored=false;
    public Vector3 lastSurfaceUp=new Vector3(0,1,0);
    public Vector3 lastHitNormal=new Vector3(0,1,0);
    public float lastWorldUnitsPerUV=1f;
    public int lastPaintTexWidth=1024;
    public int lastPaintTexHeight=1024;
    Camera mainCam;
    Mesh cachedMesh;
    int[] cachedTriangles;
    Vector3[] cachedVertices;
    /// <summary>
    /// Reused list: GetUVs refills it when the mesh changes, so frames that keep the same mesh do
    /// not allocate.
    /// </summary>
    List<Vector2> cachedUVs=new List<Vector2>();
    Transform cachedMeshTransform;

    /// <summary>
    /// Mirroring state: the brush texture seen before flipping, the flipped copy this component
    /// created, and which of the two is applied.
    /// </summary>
    bool currentlyFlipped=false;
    Texture2D originalBrushTexture;
    Texture2D flippedBrushTexture;

    void Update()
    {
        if(!correctionEnabled)
        {
            return;
        }

        if(paintEngine==null||paintEngine.activePaintManagers.Count==0)
        {
            return;
        }

        mainCam=Camera.main;

        if(mainCam==null)
        {
            return;
        }

        if(!PointerInput.HasDevice())
        {
            return;
        }

        // Pointer over UI: leave the angle unchanged rather than paint-correct through the
        // interface.
        if(EventSystem.current!=null&&EventSystem.current.IsPointerOverGameObject())
        {
            return;
        }

        Vector2 mousePos=PointerInput.Position();
        Ray ray=mainCam.ScreenPointToRay(mousePos);
        RaycastHit hit;

        if(!Physics.Raycast(ray,out hit,Mathf.Infinity,OrientationGizmo.PaintRaycastMask()))
        {
            return;
        }

        // Unity reports -1 when the collider is not a MeshCollider, so there is no triangle to
        // read.
        if(hit.triangleIndex<0)
        {
            return;
        }

        MeshFilter mf=hit.collider.GetComponent<MeshFilter>();

        if(mf==null||mf.sharedMesh==null)
        {
            return;
        }

        Mesh mesh=mf.sharedMesh;
        Transform meshTransform=mf.transform;

        // The cache is keyed only by the shared mesh reference, so in-place edits to the same mesh
        // are missed until ClearCache. World positions use the current hit's transform, so objects
        // sharing one mesh are still handled correctly.
        if(mesh!=cachedMesh)
        {
            cachedMesh=mesh;
            cachedTriangles=mesh.triangles;
            cachedVertices=mesh.vertices;
            cachedUVs.Clear();
            mesh.GetUVs(0,cachedUVs);
            cachedMeshTransform=meshTransform;
        }

        if(cachedUVs.Count==0)
        {
            return;
        }

        // Three indices per triangle: triangle 5 reads entries 15, 16 and 17.
        int triBase=hit.triangleIndex*3;

        if(triBase+2>=cachedTriangles.Length)
        {
            return;
        }

        int i0=cachedTriangles[triBase];
        int i1=cachedTriangles[triBase+1];
        int i2=cachedTriangles[triBase+2];

        if((i0>=cachedUVs.Count)||(i1>=cachedUVs.Count)||(i2>=cachedUVs.Count))
        {
            return;
        }

        Vector3 v0=meshTransform.TransformPoint(cachedVertices[i0]);
        Vector3 v1=meshTransform.TransformPoint(cachedVertices[i1]);
        Vector3 v2=meshTransform.TransformPoint(cachedVertices[i2]);

        Vector2 uv0=cachedUVs[i0];
        Vector2 uv1=cachedUVs[i1];
        Vector2 uv2=cachedUVs[i2];

        Vector3 dP1=v1-v0;
        Vector3 dP2=v2-v0;
        Vector2 dUV1=uv1-uv0;
        Vector2 dUV2=uv2-uv0;

        // 2D cross product of the UV edges. Near zero means the UVs are collinear and give no
        // tangent frame. The sign gives the UV winding and is reused below as the mirror test.
        float det=dUV1.x*dUV2.y-dUV2.x*dUV1.y;

        if(Mathf.Abs(det)<0.000001f)
        {
            return;
        }

        float invDet=1f/det;

        // Solves dP1 = dUV1.x*T + dUV1.y*B and dP2 = dUV2.x*T + dUV2.y*B, giving T as the world
        // step per +1 U and B as the world step per +1 V.
        Vector3 tangent=(dUV2.y*dP1-dUV1.y*dP2)*invDet;
        Vector3 bitangent=(dUV1.x*dP2-dUV2.x*dP1)*invDet;

        float tangentMag=tangent.magnitude;
        float bitangentMag=bitangent.magnitude;
        // World length per whole UV unit, averaged over U and V: lengths 2 and 4 give 3.
        lastWorldUnitsPerUV=((tangentMag+bitangentMag)*0.5f);

        if(paintEngine.activePaintManagers.Count>0)
        {
            // Texture size comes from the first manager only.
            PaintManager materialManager=paintEngine.activePaintManagers[0];

            if((materialManager!=null)&&materialManager.Initialized&&(materialManager.Material.SourceTexture!=null))
            {
                lastPaintTexWidth=materialManager.Material.SourceTexture.width;
                lastPaintTexHeight=materialManager.Material.SourceTexture.height;
            }
        }

        // Normalized only after its length was used above.
        bitangent.Normalize();

        Vector3 surfaceNormal=hit.normal.normalized;
        lastHitNormal=surfaceNormal;

        // Removes the normal component of world up to leave a tangent-plane "up". On
        // near-horizontal surfaces (squared length under 0.0001, length 0.01) up is almost the
        // normal, so world forward is used instead.
        Vector3 surfaceUp=Vector3.up-Vector3.Dot(Vector3.up,surfaceNormal)*surfaceNormal;

        if(surfaceUp.sqrMagnitude<0.0001f)
        {
            surfaceUp=Vector3.forward-Vector3.Dot(Vector3.forward,surfaceNormal)*surfaceNormal;
        }

        surfaceUp.Normalize();
        lastSurfaceUp=surfaceUp;

        Vector3 viewForward=mainCam.transform.forward;
        Vector3 viewRight=mainCam.transform.right;
        Vector3 viewUp=mainCam.transform.up;

        // Flattens +V onto the screen plane. If +V points along the view, it has no screen
        // direction and the frame is skipped.
        Vector3 vProjected=(bitangent-Vector3.Dot(bitangent,viewForward)*viewForward);

        if(vProjected.sqrMagnitude<0.000001f)
        {
            return;
        }

        vProjected.Normalize();

        float vPlusSinAngle=Vector3.Dot(vProjected,viewRight);
        float vPlusCosAngle=Vector3.Dot(vProjected,viewUp);
        // Atan2(right, up) measures clockwise from screen up: pointing up gives 0, pointing right
        // gives 90.
        float vPlusAngle=Mathf.Atan2(vPlusSinAngle,vPlusCosAngle)*Mathf.Rad2Deg;

        Vector3 surfaceUpProjected=(surfaceUp-Vector3.Dot(surfaceUp,viewForward)*viewForward);

        if(surfaceUpProjected.sqrMagnitude<0.000001f)
        {
            return;
        }

        surfaceUpProjected.Normalize();

        float surfaceUpSinAngle=Vector3.Dot(surfaceUpProjected,viewRight);
        float surfaceUpCosAngle=Vector3.Dot(surfaceUpProjected,viewUp);
        float surfaceUpAngle=Mathf.Atan2(surfaceUpSinAngle,surfaceUpCosAngle)*Mathf.Rad2Deg;

        // A negative determinant means the UVs are mirrored relative to the triangle, so the V
        // angle is measured the other way round.
        bool isMirrored=det<0f;
        lastIsMirrored=isMirrored;

        if(isMirrored)
        {
            vPlusAngle=-vPlusAngle;
        }

        // Example: vPlusAngle 30, surfaceUpAngle 10, offset 0 gives -20.
        float correctionAngle=-(vPlusAngle-surfaceUpAngle)+userRotationOffset;

        // C# % keeps the dividend's sign: -20 % 360 is -20, +360 gives 340, and % 360 leaves 340.
        // 400 becomes 40.
        correctionAngle=((correctionAngle%360f)+360f)%360f;
        lastCorrectionAngle=correctionAngle;

        if(debugLogging)
        {
            Debug.Log("[BrushAngle] det="+det.ToString("F4")+" vPlusAngle="+vPlusAngle.ToString("F1")+" surfaceUpAngle="+surfaceUpAngle.ToString("F1")+" correction="+correctionAngle.ToString("F1")+" surfaceUp="+surfaceUp.ToString("F3")+" tri="+hit.triangleIndex);
        }

        // One angle from this hit is applied to all initialized managers alike.
        foreach(PaintManager manager in paintEngine.activePaintManagers)
        {
            if((manager!=null)&&manager.Initialized)
            {
                manager.Brush.RenderAngle=correctionAngle;
            }
        }
    }

    /// <summary>
    /// Forces the next Update to reread triangles, vertices and UVs.
    /// </summary>
    public void ClearCache()
    {
        cachedMesh=null;
        cachedTriangles=null;
        cachedVertices=null;
        cachedUVs.Clear();
        cachedMeshTransform=null;
    }

    /// <summary>
    /// The first manager's current brush texture is compared with the one this component last
    /// applied. If they differ, the brush was changed elsewhere: the flipped copy is destroyed and
    /// the original forgotten, so the next flip is built from the new texture.
    /// </summary>
    void HandleBrushMirroring(bool isMirrored)
    {
        if(paintEngine==null||paintEngine.activePaintManagers.Count==0)
        {
            return;
        }

        PaintManager manager=paintEngine.activePaintManagers[0];

        if(manager==null||!manager.Initialized)
        {
            return;
        }

        Texture currentBrushTexture=manager.Brush.SourceTexture;

        if(currentBrushTexture==null)
        {
            return;
        }

        Texture2D currentTex2D=currentBrushTexture as Texture2D;
        bool textureChanged=false;

        if(currentlyFlipped)
        {
            if(currentTex2D!=flippedBrushTexture)
            {
                textureChanged=true;
            }
        }
        else if(originalBrushTexture!=null)
        {
            if(currentTex2D!=originalBrushTexture)
            {
                textureChanged=true;
            }
        }

        if(textureChanged)
        {
            if(flippedBrushTexture!=null)
            {
                Destroy(flippedBrushTexture);
                flippedBrushTexture=null;
            }

            originalBrushTexture=null;
            currentlyFlipped=false;
        }

        // Already in the requested state.
        if(isMirrored==currentlyFlipped)
        {
            return;
        }

        if(isMirrored&&!currentlyFlipped)
        {
            // Only a Texture2D can be flipped.
            if(currentTex2D==null)
            {
                return;
            }

            if(originalBrushTexture==null)
            {
                originalBrushTexture=currentTex2D;
            }

            if(flippedBrushTexture==null)
            {
                // Built once and reused until the brush texture changes.
                flippedBrushTexture=CreateFlippedTexture(originalBrushTexture);
            }

            if(flippedBrushTexture!=null)
            {
                foreach(PaintManager m in paintEngine.activePaintManagers)
                {
                    if((m!=null)&&m.Initialized)
                    {
                        m.Brush.SetTexture(flippedBrushTexture,true,true,true);
                    }
                }

                currentlyFlipped=true;
            }
        }
        else if(!isMirrored&&currentlyFlipped)
        {
            // Restoring requires the remembered original; without it the flipped state stays.
            if(originalBrushTexture!=null)
            {
                foreach(PaintManager m in paintEngine.activePaintManagers)
                {
                    if((m!=null)&&m.Initialized)
                    {
                        m.Brush.SetTexture(originalBrushTexture,true,true,true);
                    }
                }

                currentlyFlipped=false;
            }
        }
    }

    /// <summary>
    /// Returns a new ARGB32 texture mirrored left-to-right, which the caller owns. A non-readable
    /// source is first blitted to a temporary render texture and read back into a CPU copy, and
    /// that copy is destroyed before returning.
    /// </summary>
    Texture2D CreateFlippedTexture(Texture2D source)
    {
        if(source==null)
        {
            return null;
        }

        Texture2D readableSource=source;
        RenderTexture temp=null;
        bool needsCleanup=false;

        if(!source.isReadable)
        {
            temp=RenderTexture.GetTemporary(source.width,source.height,0,RenderTextureFormat.ARGB32);
            Graphics.Blit(source,temp);
            // ReadPixels reads from the active render texture, so the previous one is saved and
            // restored.
            RenderTexture prev=RenderTexture.active;
            RenderTexture.active=temp;

            readableSource=new Texture2D(source.width,source.height,TextureFormat.ARGB32,false);
            readableSource.ReadPixels(new Rect(0,0,source.width,source.height),0,0);
            readableSource.Apply();

            RenderTexture.active=prev;
            RenderTexture.ReleaseTemporary(temp);
            needsCleanup=true;
        }

        int width=readableSource.width;
        int height=readableSource.height;
        Color[] sourcePixels=readableSource.GetPixels();
        Color[] flippedPixels=new Color[sourcePixels.Length];

        for(int y=0;y<height;y++)
        {
            int rowOffset=y*width;

            for(int x=0;x<width;x++)
            {
                // GetPixels is row-major. Each row is reversed and row order is kept: at width 4,
                // x=0 takes x=3 and x=3 takes x=0.
                flippedPixels[rowOffset+x]=sourcePixels[rowOffset+(width-1-x)];
            }
        }

        Texture2D flipped=new Texture2D(width,height,TextureFormat.ARGB32,false);
        // Keeps the source's sampling settings so the flipped brush samples the same way.
        flipped.filterMode=source.filterMode;
        flipped.wrapMode=source.wrapMode;
        flipped.SetPixels(flippedPixels);
        flipped.Apply();

        if(needsCleanup)
        {
            Destroy(readableSource);
        }

        return flipped;
    }

    /// <summary>
    /// Only the flipped copy is owned here. The original brush texture is left alone.
    /// </summary>
    void OnDestroy()
    {
        if(flippedBrushTexture!=null)
        {
            Destroy(flippedBrushTexture);
            flippedBrushTexture=null;
        }
    }
}
