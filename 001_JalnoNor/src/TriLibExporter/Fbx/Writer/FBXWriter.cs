/*
 * Turns the model tree under the context's root into an FBX node tree and hands it to an
 * FBXFileWriter. SaveToStream gathers the models, then deduplicated geometries, materials and
 * textures and the skinned models, and writes header, global settings, Definitions counts, Objects
 * and Connections in that order before Finish. Objects and connections refer to each other only
 * through _ids, which gives each object or string key a number on first use, so the string keys
 * built in WriteTexture and WriteSkin must match the ones in the connection loops. Positions,
 * normals, translations, rotations and matrices are mirrored on X, and triangle winding is
 * reversed to keep faces oriented.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TriLibExporter.Objects;
using UnityEngine;
using Material = TriLibExporter.Objects.Material;
using Texture = TriLibExporter.Objects.Texture;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>
    /// Writes the loaded model tree as an FBX 7.3 file (binary, or text when the options ask):
    /// models, meshes with normals, UVs and material slots, materials and their textures (embedded
    /// or beside the file), skin clusters, lights and cameras. Unity's left-handed space is mirrored
    /// on X into FBX's right-handed one; the unit is the metre (UnitScaleFactor 100).
    /// </summary>
    public class FBXWriter : WriterBase
    {
        public static readonly string[] Extensions = { "fbx" };

        /// <summary>
        /// Pairs each material texture slot with the FBX material property named in its "OP"
        /// connection; slots not listed here get no texture connection, and this order sets the
        /// order of those connections.
        /// </summary>
        static readonly (GenericMaterialProperty slot, string property)[] TextureSlots =
        {
            (GenericMaterialProperty.DiffuseMap, "DiffuseColor"),
            (GenericMaterialProperty.NormalMap, "NormalMap"),
            (GenericMaterialProperty.EmissionMap, "EmissiveColor"),
            (GenericMaterialProperty.MetallicMap, "ReflectionFactor"),
            (GenericMaterialProperty.GlossinessMap, "ShininessExponent"),
            (GenericMaterialProperty.OcclusionMap, "AmbientColor"),
            (GenericMaterialProperty.DisplacementMap, "DisplacementColor")
        };

        /// <summary>
        /// Object or string key to FBX ID, filled by Id; a key seen again returns its first ID, so
        /// the same object written and connected in different places stays linked.
        /// </summary>
        readonly Dictionary<object, long> _ids = new Dictionary<object, long>();
        /// <summary>
        /// Set anew on each save; Name reads it to choose text or binary naming.
        /// </summary>
        FBXFileWriter _file;

        public override void SaveToStream(AssetWriterContext assetWriterContext)
        {
            // IDs restart at each save, so the same scene saved twice gets the same IDs when
            // written in the same order.
            _ids.Clear();
            // Binary unless the options ask for ASCII.
            _file = new FBXFileWriter(assetWriterContext.Stream, !assetWriterContext.Options.AsciiFormat);
            var root = _file.Root;
            // With no root model the list is empty and the file still gets its header, settings
            // and empty sections.
            var models = assetWriterContext.RootModel != null ? assetWriterContext.RootModel.GetAllChildren().ToList() : new List<Model>();
            if (assetWriterContext.RootModel != null)
            {
                base.SaveToStream(assetWriterContext);
            }
            // Distinct keeps one Geometry object for a group shared by several models; each of
            // them still gets its own connection to it.
            var geometries = models.Where(m => m.GeometryGroup != null).Select(m => m.GeometryGroup).Distinct().ToList();
            // Every slot of every material group, with null slots dropped and a material shared by
            // slots or models kept once.
            var materials = models.Where(m => m.MaterialGroup != null)
                .SelectMany(m => Enumerable.Range(0, m.MaterialGroup.Count).Select(i => m.MaterialGroup[i]))
                .Where(m => m != null).Distinct().ToList();
            // Each texture later gets one Video object too, which is why Video's count below
            // equals the texture count.
            var textures = materials.Where(m => m.Textures != null).SelectMany(m => m.Textures.Values).Distinct().ToList();
            // Bones?.Count > 0 is false when Bones is null, so such models are left out.
            var skinned = assetWriterContext.Options.ExportSkinning
                ? models.Where(m => m.Bones?.Count > 0 && m.GeometryGroup != null).ToList() : new List<Model>();
            // A model with both a light and a camera counts once; WriteAttribute then writes only
            // the light.
            int attributes = models.Count(m => m.Light != null || m.Camera != null);

            WriteHeader(root);
            WriteGlobalSettings(root);
            var definitions = root.Node("Definitions");
            definitions.Node("Version").Property(100);
            // Each skinned model adds one Skin deformer plus one Cluster per bone: two meshes with
            // 3 and 5 bones give (1+3)+(1+5) = 10.
            var counts = new (string type, int count)[]
            {
                ("GlobalSettings", 1), ("Model", models.Count), ("Geometry", geometries.Count), ("Material", materials.Count),
                ("Texture", textures.Count), ("Video", textures.Count), ("NodeAttribute", attributes),
                ("Deformer", skinned.Sum(m => 1 + m.Bones.Count))
            };
            // The total includes every type, the zero counts adding nothing; only types with a
            // nonzero count get an ObjectType entry.
            definitions.Node("Count").Property(counts.Sum(c => c.count));
            foreach (var (type, count) in counts.Where(c => c.count > 0))
            {
                var objectType = definitions.Node("ObjectType").Property(type);
                objectType.Node("Count").Property(count);
                objectType.Close();
            }
            definitions.Close();

            var objects = root.Node("Objects");
            foreach (var model in models) WriteModel(objects, model);
            foreach (var geometry in geometries) WriteGeometry(objects, geometry);
            foreach (var material in materials) WriteMaterial(objects, material);
            foreach (var texture in textures) WriteTexture(objects, texture, assetWriterContext);
            foreach (var model in skinned) WriteSkin(objects, model);
            objects.Close();

            var connections = root.Node("Connections");
            foreach (var model in models)
            {
                // A model without a parent is attached to ID 0, the scene root.
                Connect(connections, Id(model), model.Parent != null ? Id(model.Parent) : 0L);
                if (model.GeometryGroup != null) Connect(connections, Id(model.GeometryGroup), Id(model));
                // The light wins over the camera here as in WriteAttribute, so this ID is the
                // NodeAttribute's.
                if (model.Light != null || model.Camera != null) Connect(connections, Id((object)model.Light ?? model.Camera), Id(model));
                if (model.MaterialGroup == null) continue;
                for (int i = 0; i < model.MaterialGroup.Count; i++)
                {
                    if (model.MaterialGroup[i] != null) Connect(connections, Id(model.MaterialGroup[i]), Id(model));
                }
            }
            foreach (var material in materials.Where(m => m.Textures != null))
            {
                foreach (var (slot, property) in TextureSlots)
                {
                    if (material.Textures.TryGetValue(slot, out var texture))
                    {
                        // "OP" links an object to a named property of the other object, here the
                        // texture to the material's colour or map property.
                        connections.Node("C").Property("OP").Property(Id(texture)).Property(Id(material)).Property(property);
                    }
                }
            }
            // The key must be built exactly as in WriteTexture to reach the same Video ID.
            foreach (var texture in textures) Connect(connections, Id("Video:" + texture.Name), Id(texture));
            foreach (var model in skinned)
            {
                // The skin connects to the geometry, each cluster to the skin and each bone model
                // to its cluster; the skin and cluster keys are rebuilt from the model and bone
                // names exactly as in WriteSkin.
                Connect(connections, Id("Skin:" + model.Name), Id(model.GeometryGroup));
                foreach (var bone in model.Bones)
                {
                    Connect(connections, Id("Cluster:" + model.Name + ":" + bone.Name), Id("Skin:" + model.Name));
                    Connect(connections, Id(bone), Id("Cluster:" + model.Name + ":" + bone.Name));
                }
            }
            connections.Close();

            // Only binary output takes this step, while the whole tree is still in memory and
            // before Finish writes it.
            if (_file.IsBinary) root.SetupCompression(assetWriterContext);
            _file.Finish();
        }

        void WriteHeader(FBXNode root)
        {
            // One timestamp feeds both CreationTimeStamp and CreationTime so they agree.
            var now = DateTime.Now;
            var header = root.Node("FBXHeaderExtension");
            header.Node("FBXHeaderVersion").Property(1003);
            header.Node("FBXVersion").Property(FBXFileWriter.Version);
            var stamp = header.Node("CreationTimeStamp");
            stamp.Node("Version").Property(1000);
            stamp.Node("Year").Property(now.Year);
            stamp.Node("Month").Property(now.Month);
            stamp.Node("Day").Property(now.Day);
            stamp.Node("Hour").Property(now.Hour);
            stamp.Node("Minute").Property(now.Minute);
            stamp.Node("Second").Property(now.Second);
            stamp.Node("Millisecond").Property(now.Millisecond);
            stamp.Close();
            header.Node("Creator").Property("JalnoNor FBX writer");
            header.Close();
            root.Node("CreationTime").Property(now.ToString("yyyy-MM-dd HH:mm:ss:fff", System.Globalization.CultureInfo.InvariantCulture));
            root.Node("Creator").Property("JalnoNor FBX writer");
        }

        void WriteGlobalSettings(FBXNode root)
        {
            var settings = root.Node("GlobalSettings");
            settings.Node("Version").Property(1000);
            var p = settings.Node("Properties70");
            // Y up, Z front and X as the coordinate axis, all with positive sign.
            foreach (var (name, value) in new[] { ("UpAxis", 1), ("UpAxisSign", 1), ("FrontAxis", 2), ("FrontAxisSign", 1), ("CoordAxis", 0), ("CoordAxisSign", 1), ("OriginalUpAxis", 1), ("OriginalUpAxisSign", 1) })
            {
                P(p, name, "int", "Integer", "").Property(value);
            }
            P(p, "UnitScaleFactor", "double", "Number", "").Property(100.0);
            P(p, "OriginalUnitScaleFactor", "double", "Number", "").Property(100.0);
            p.Close();
            settings.Close();
        }

        void WriteModel(FBXNode objects, Model model)
        {
            // Priority is bone, mesh, light, camera, then Null: a bone that also has geometry is
            // written as LimbNode.
            string type = model.IsBone ? "LimbNode" : model.GeometryGroup != null ? "Mesh" : model.Light != null ? "Light" : model.Camera != null ? "Camera" : "Null";
            // The NodeAttribute object goes out just before its Model.
            if (model.Light != null || model.Camera != null) WriteAttribute(objects, model);
            var node = objects.Node("Model").Property(Id(model)).Property(Name("Model", model.Name)).Property(type);
            node.Node("Version").Property(232);
            var p = node.Node("Properties70");
            Vector3 t = model.LocalPosition;
            // Only X is negated for translation; scale needs no change because mirroring on X
            // leaves a diagonal scale as it is.
            P(p, "Lcl Translation", "Lcl Translation", "", "A").Property((double)-t.x).Property((double)t.y).Property((double)t.z);
            Vector3 r = EulerXYZ(model.LocalRotation);
            P(p, "Lcl Rotation", "Lcl Rotation", "", "A").Property((double)r.x).Property((double)r.y).Property((double)r.z);
            Vector3 s = model.LocalScale;
            P(p, "Lcl Scaling", "Lcl Scaling", "", "A").Property((double)s.x).Property((double)s.y).Property((double)s.z);
            P(p, "DefaultAttributeIndex", "int", "Integer", "").Property(0);
            P(p, "InheritType", "enum", "", "").Property(1);
            // Show follows the GameObject's own active flag, not whether it is active in the
            // hierarchy, written as 1 or 0.
            P(p, "Show", "bool", "", "").Property(model.GameObject.activeSelf ? 1 : 0);
            p.Close();
            node.Node("MultiLayer").Property(0);
            node.Node("MultiTake").Property(0);
            node.Node("Shading").LiteralProperty("T");
            node.Node("Culling").Property("CullingOff");
            node.Close();
        }

        void WriteAttribute(FBXNode objects, Model model)
        {
            object source = (object)model.Light ?? model.Camera;
            string kind = model.Light != null ? "Light" : "Camera";
            var node = objects.Node("NodeAttribute").Property(Id(source)).Property(Name("NodeAttribute", ((ObjectBase)source).Name)).Property(kind);
            var p = node.Node("Properties70");
            if (model.Light != null)
            {
                var light = model.Light;
                // Directional maps to 1, Spot to 2 and any other type to 0.
                int lightType = light.Type == LightType.Directional ? 1 : light.Type == LightType.Spot ? 2 : 0;
                P(p, "LightType", "enum", "", "").Property(lightType);
                p.Node("P").Property("Color").ColorRGBProperty(light.Color);
                // Scaled by 100, so a Unity intensity of 1.5 is written as 150.
                P(p, "Intensity", "Number", "", "A").Property((double)light.Intensity * 100.0);
                P(p, "InnerAngle", "Number", "", "A").Property((double)light.InnerAngle);
                // Any shadow mode but None turns CastShadows on.
                P(p, "CastShadows", "bool", "", "").Property(light.CastShadows != LightShadows.None ? 1 : 0);
            }
            else
            {
                var camera = model.Camera;
                P(p, "FieldOfView", "FieldOfView", "", "A").Property((double)camera.FieldOfView);
                P(p, "NearPlane", "double", "Number", "").Property((double)camera.NearClipPlane);
                P(p, "FarPlane", "double", "Number", "").Property((double)camera.FarClipPlane);
                P(p, "CameraProjectionType", "enum", "", "").Property(camera.Orthographic ? 1 : 0);
                P(p, "OrthoZoom", "double", "Number", "").Property((double)camera.OrthographicSize);
            }
            p.Close();
            node.Node("TypeFlags").Property(kind);
            node.Close();
        }

        void WriteGeometry(FBXNode objects, GeometryGroup geometry)
        {
            var mesh = geometry.Mesh;
            var node = objects.Node("Geometry").Property(Id(geometry)).Property(Name("Geometry", geometry.Name)).Property("Mesh");
            var vertices = mesh.vertices;
            var positions = new List<double>(vertices.Length * 3);
            foreach (var v in vertices)
            {
                // Vertex (1, 2, 3) is stored as -1, 2, 3.
                positions.Add(-v.x);
                positions.Add(v.y);
                positions.Add(v.z);
            }
            WriteArray(node, "Vertices", positions);
            var corners = new List<int>();
            var polygonMaterials = new List<int>();
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                // Submeshes of other topologies are skipped, so their faces and material index
                // never reach the file; s is kept as the material index of each triangle.
                if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                var triangles = mesh.GetTriangles(s);
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    // Corners go in order 0, 2, 1: the X mirror flips handedness, and reversing
                    // the winding keeps each face pointing the same way.
                    corners.Add(triangles[i]);
                    corners.Add(triangles[i + 2]);
                    corners.Add(triangles[i + 1]);
                    polygonMaterials.Add(s);
                }
            }
            var polygonIndex = new List<int>(corners.Count);
            for (int i = 0; i < corners.Count; i++)
            {
                // The last corner of each triangle is stored as its bitwise complement to close
                // the polygon: corners 4, 7, 5 become 4, 7, -6.
                polygonIndex.Add(i % 3 == 2 ? ~corners[i] : corners[i]);
            }
            WriteArray(node, "PolygonVertexIndex", polygonIndex);
            node.Node("GeometryVersion").Property(124);
            var layerTypes = new List<string>();
            var normals = mesh.normals;
            // Normals are used only when there is one per vertex; they are expanded to one per
            // corner, so this array holds three values per corner.
            if (normals.Length == vertices.Length && vertices.Length > 0)
            {
                var element = LayerElement(node, "LayerElementNormal", "Normals", "ByPolygonVertex", "Direct");
                var values = new List<double>(corners.Count * 3);
                foreach (int c in corners)
                {
                    values.Add(-normals[c].x);
                    values.Add(normals[c].y);
                    values.Add(normals[c].z);
                }
                WriteArray(element, "Normals", values);
                element.Close();
                layerTypes.Add("LayerElementNormal");
            }
            var uv = mesh.uv;
            if (uv.Length == vertices.Length && vertices.Length > 0)
            {
                var element = LayerElement(node, "LayerElementUV", "UVSet0", "ByPolygonVertex", "IndexToDirect");
                // UVs stay one per vertex and UVIndex reuses the plain corner indices, without the
                // complement used in PolygonVertexIndex.
                WriteArray(element, "UV", uv.SelectMany(u => new double[] { u.x, u.y }).ToList());
                WriteArray(element, "UVIndex", corners);
                element.Close();
                layerTypes.Add("LayerElementUV");
            }
            // The material layer is always written, one entry per triangle holding its submesh
            // index.
            var material = LayerElement(node, "LayerElementMaterial", "", "ByPolygon", "IndexToDirect");
            WriteArray(material, "Materials", polygonMaterials);
            material.Close();
            layerTypes.Add("LayerElementMaterial");
            // Layer 0 lists each layer element written above, in order, all with TypedIndex 0.
            var layer = node.Node("Layer").Property(0);
            layer.Node("Version").Property(100);
            foreach (var type in layerTypes)
            {
                var entry = layer.Node("LayerElement");
                entry.Node("Type").Property(type);
                entry.Node("TypedIndex").Property(0);
                entry.Close();
            }
            layer.Close();
            node.Close();
        }

        void WriteMaterial(FBXNode objects, Material material)
        {
            var node = objects.Node("Material").Property(Id(material)).Property(Name("Material", material.Name)).Property("");
            node.Node("Version").Property(102);
            node.Node("ShadingModel").Property("phong");
            node.Node("MultiLayer").Property(0);
            var p = node.Node("Properties70");
            var diffuse = material.GetColor(GenericMaterialProperty.DiffuseColor);
            p.Node("P").Property("DiffuseColor").ColorRGBProperty(diffuse);
            p.Node("P").Property("EmissiveColor").ColorRGBProperty(material.GetColor(GenericMaterialProperty.EmissionColor));
            // Both come from diffuse alpha: alpha 0.25 gives TransparencyFactor 0.75 and Opacity
            // 0.25.
            P(p, "TransparencyFactor", "Number", "", "A").Property(1.0 - diffuse.a);
            P(p, "Opacity", "double", "Number", "").Property((double)diffuse.a);
            P(p, "ReflectionFactor", "Number", "", "A").Property((double)material.GetFloat(GenericMaterialProperty.Metallic));
            float glossiness = material.GetFloat(GenericMaterialProperty.Glossiness);
            // Glossiness is squared and scaled by 100: 0.5 gives an exponent of 25.
            P(p, "ShininessExponent", "Number", "", "A").Property((double)(glossiness * glossiness * 100f));
            p.Close();
            node.Close();
        }

        void WriteTexture(FBXNode objects, Texture texture, AssetWriterContext context)
        {
            // With no path, the texture name plus .png is used; RelativeFilename keeps only the
            // file-name part.
            string path = texture.Path ?? texture.Name + ".png";
            string relative = Path.GetFileName(path);
            var node = objects.Node("Texture").Property(Id(texture)).Property(Name("Texture", texture.Name)).Property("");
            node.Node("Type").Property("TextureVideoClip");
            node.Node("Version").Property(202);
            node.Node("TextureName").Property(Name("Texture", texture.Name));
            node.Node("Media").Property(Name("Video", texture.Name));
            node.Node("FileName").Property(path);
            node.Node("RelativeFilename").Property(relative);
            node.Node("ModelUVTranslation").Property(0.0).Property(0.0);
            node.Node("ModelUVScaling").Property(1.0).Property(1.0);
            node.Node("Texture_Alpha_Source").Property("None");
            node.Node("Cropping").Property(0).Property(0).Property(0).Property(0);
            node.Close();
            // Each texture gets a Video object keyed by the string "Video:" plus its name, which
            // the connection loop rebuilds.
            var video = objects.Node("Video").Property(Id("Video:" + texture.Name)).Property(Name("Video", texture.Name)).Property("Clip");
            video.Node("Type").Property("Clip");
            var p = video.Node("Properties70");
            P(p, "Path", "KString", "XRefUrl", "").Property(path);
            p.Close();
            video.Node("UseMipMap").Property(0);
            video.Node("Filename").Property(path);
            video.Node("RelativeFilename").Property(relative);
            // Content is written only when embedding is asked for and the texture has data.
            if (context.Options.EmbedTextures && texture.Data != null)
            {
                video.Node("Content").EmbeddedProperty(texture);
            }
            video.Close();
        }

        /// <summary>
        /// One skin deformer per skinned mesh and a cluster per bone: the vertices it moves with
        /// their weights, the mesh's world matrix (Transform) and the bone's at bind time
        /// (TransformLink).
        /// </summary>
        void WriteSkin(FBXNode objects, Model model)
        {
            var mesh = model.GeometryGroup.Mesh;
            var skin = objects.Node("Deformer").Property(Id("Skin:" + model.Name)).Property(Name("Deformer", "Skin " + model.Name)).Property("Skin");
            skin.Node("Version").Property(101);
            skin.Node("Link_DeformAcuracy").Property(50.0);
            skin.Close();
            var weights = mesh.boneWeights;
            var bindposes = mesh.bindposes;
            // Bone index b in the mesh's bone weights and bind poses is taken to mean
            // model.Bones[b].
            for (int b = 0; b < model.Bones.Count; b++)
            {
                var bone = model.Bones[b];
                var indexes = new List<int>();
                var values = new List<double>();
                for (int v = 0; v < weights.Length; v++)
                {
                    var w = weights[v];
                    // A vertex's weight for bone b is the sum of its influences whose index equals
                    // b: index0 = 2 with 0.7 and index2 = 2 with 0.1 give 0.8 for bone 2; vertices
                    // left at zero are not listed.
                    double weight = (w.boneIndex0 == b ? w.weight0 : 0f) + (w.boneIndex1 == b ? w.weight1 : 0f) + (w.boneIndex2 == b ? w.weight2 : 0f) + (w.boneIndex3 == b ? w.weight3 : 0f);
                    if (weight <= 0.0) continue;
                    indexes.Add(v);
                    values.Add(weight);
                }
                string key = "Cluster:" + model.Name + ":" + bone.Name;
                var cluster = objects.Node("Deformer").Property(Id(key)).Property(Name("SubDeformer", "Cluster " + bone.Name)).Property("Cluster");
                cluster.Node("Version").Property(100);
                cluster.Node("UserData").Property("").Property("");
                WriteArray(cluster, "Indexes", indexes);
                WriteArray(cluster, "Weights", values);
                // A Unity bind pose is the bone's inverse world matrix times the mesh's world
                // matrix, so the mesh's world matrix times its inverse gives the bone's world
                // matrix at bind; without a bind pose for b the bone's own BindPose is used.
                Matrix4x4 boneBind = b < bindposes.Length ? model.BindPose * bindposes[b].inverse : bone.BindPose;
                var transform = cluster.Node("Transform").ArrayProperty<double>(16);
                // Both matrices go through Mirror so they match the X-mirrored positions.
                transform.ArrayNode().MatrixProperty(Mirror(model.BindPose));
                transform.Close();
                var transformLink = cluster.Node("TransformLink").ArrayProperty<double>(16);
                transformLink.ArrayNode().MatrixProperty(Mirror(boneBind));
                transformLink.Close();
                cluster.Close();
            }
        }

        FBXNode LayerElement(FBXNode geometry, string type, string name, string mapping, string reference)
        {
            // Returned still open: the caller writes its arrays and then must Close it.
            var element = geometry.Node(type).Property(0);
            element.Node("Version").Property(101);
            element.Node("Name").Property(name);
            element.Node("MappingInformationType").Property(mapping);
            element.Node("ReferenceInformationType").Property(reference);
            return element;
        }

        static void WriteArray(FBXNode parent, string name, List<double> values)
        {
            // The element count is declared before the values, so it must equal the number of
            // values written after it.
            var node = parent.Node(name).ArrayProperty<double>(values.Count);
            var data = node.ArrayNode();
            foreach (var value in values) data.Property(value);
            node.Close();
        }

        static void WriteArray(FBXNode parent, string name, List<int> values)
        {
            var node = parent.Node(name).ArrayProperty<int>(values.Count);
            var data = node.ArrayNode();
            foreach (var value in values) data.Property(value);
            node.Close();
        }

        static FBXNode P(FBXNode properties, string name, string type, string label, string flags)
        {
            // A Properties70 entry: name, type, label and flags, with the caller appending the
            // values to the returned node.
            return properties.Node("P").Property(name).Property(type).Property(label).Property(flags);
        }

        static void Connect(FBXNode connections, long child, long parent)
        {
            // "OO" links two objects, child ID first and parent second.
            connections.Node("C").Property("OO").Property(child).Property(parent);
        }

        long Id(object key)
        {
            if (!_ids.TryGetValue(key, out long id))
            {
                // IDs count up from 1000000000 in order of first use: the first key gets
                // 1000000000, the third 1000000002.
                id = 1000000000L + _ids.Count;
                _ids.Add(key, id);
            }
            return id;
        }

        /// <summary>"Class::Name" in text files, "Name\0\x01Class" in binary ones.</summary>
        string Name(string objectClass, string name)
        {
            return _file.IsBinary ? name + "\0\u0001" + objectClass : objectClass + "::" + name;
        }

        /// <summary>A Unity matrix in FBX's space (X mirrored on both sides).</summary>
        static Matrix4x4 Mirror(Matrix4x4 m)
        {
            // Conjugating by diag(-1, 1, 1) negates row 0 and column 0 except m00, which is
            // negated twice; a translation in m03 thus flips sign like a position's X.
            var mirror = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
            return mirror * m * mirror;
        }

        /// <summary>
        /// FBX Euler angles in degrees (X applied first, then Y, then Z) of a Unity rotation after
        /// mirroring on X.
        /// </summary>
        static Vector3 EulerXYZ(Quaternion rotation)
        {
            // Mirroring a rotation on X keeps the quaternion's x and w and negates y and z.
            var m = Matrix4x4.Rotate(new Quaternion(rotation.x, -rotation.y, -rotation.z, rotation.w));
            // For X-then-Y-then-Z order m20 is -sin(y); the clamp stops rounding from taking Asin
            // outside [-1, 1].
            float y = Mathf.Asin(Mathf.Clamp(-m.m20, -1f, 1f));
            float x, z;
            // Near |sin(y)| = 1, X and Z turn about the same axis, so Z is set to 0 and X takes
            // the whole turn.
            if (Mathf.Abs(m.m20) < 0.99999f)
            {
                x = Mathf.Atan2(m.m21, m.m22);
                z = Mathf.Atan2(m.m10, m.m00);
            }
            else
            {
                x = Mathf.Atan2(-m.m12, m.m11);
                z = 0f;
            }
            // An identity rotation gives (0, 0, 0).
            return new Vector3(x, y, z) * Mathf.Rad2Deg;
        }
    }
}
