/*
 * Reads nanachi.bin from a directory into a bone hierarchy, one skinned mesh per part, and the
 * combined bounds of all parts. Load reads a fixed header, then the bone, material and part
 * counts, then the bones, the materials with their PNG textures from the same directory, and each
 * mesh in turn, and finally requires the stream to end exactly there. ReadBones returns inverse
 * bind poses that every mesh shares. Each Unity object made along the way goes into one list
 * passed down the calls, so any failure destroys them before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace AcolyteNanachi
{
    internal sealed class NanachiAsset
    {
        internal Bone[] Bones { get; private set; } = Array.Empty<Bone>();
        internal Part[] Parts { get; private set; } = Array.Empty<Part>();
        internal Bounds Bounds { get; private set; }

        internal static NanachiAsset Load(string directory)
        {
            List<UnityEngine.Object> created = new List<UnityEngine.Object>();
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(directory, "nanachi.bin"))))
                {
                    // The header is four ASCII bytes followed by an int32 version, which must be
                    // 1.
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "NCHI" || reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported Nanachi model format.");
                    // The three counts come in this order before any records: bones (1 to 256),
                    // materials (1 to 64), parts (1 to 32).
                    NanachiAsset asset = new NanachiAsset { Bones = new Bone[Count(reader, 1, 256)] };
                    int materialCount = Count(reader, 1, 64);
                    asset.Parts = new Part[Count(reader, 1, 32)];
                    Matrix4x4[] bindPoses = asset.ReadBones(reader);
                    Material[] materials = ReadMaterials(reader, materialCount, directory, created);
                    for (int i = 0; i < asset.Parts.Length; i++)
                    {
                        Part part = ReadMesh(reader, bindPoses, materials, created);
                        asset.Parts[i] = part;
                        // The first part seeds the bounds, because growing the default box centred
                        // at the origin would wrongly stretch it to include the origin.
                        if (i == 0) asset.Bounds = part.Mesh.bounds;
                        else
                        {
                            // Bounds is a struct property, so it is copied out, grown and written
                            // back; calling Encapsulate on the property itself would only change a
                            // temporary copy.
                            Bounds bounds = asset.Bounds; bounds.Encapsulate(part.Mesh.bounds); asset.Bounds = bounds;
                        }
                    }
                    // Trailing bytes are treated as a corrupt file.
                    if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected data after the Nanachi meshes.");
                    return asset;
                }
            }
            catch
            {
                // Textures held in the local cache are also in this list, so they are destroyed
                // too.
                foreach (UnityEngine.Object item in created) UnityEngine.Object.Destroy(item);
                throw;
            }
        }

        /// <summary>
        /// Each record holds a parent int32, a name, a position and an x, y, z, w rotation; parents
        /// must come before their children, so absolute[Parent] is already filled in.
        /// </summary>
        private Matrix4x4[] ReadBones(BinaryReader reader)
        {
            Matrix4x4[] absolute = new Matrix4x4[Bones.Length], inverse = new Matrix4x4[Bones.Length];
            for (int i = 0; i < Bones.Length; i++)
            {
                Bone bone = new Bone { Parent = reader.ReadInt32(), Name = ReadString(reader), Position = ReadVector(reader), Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) };
                // The root must have parent -1, and bone i may only point to bones 0 to i-1, which
                // also rules out cycles.
                if (i == 0 ? bone.Parent != -1 : bone.Parent < 0 || bone.Parent >= i) throw new InvalidDataException("Invalid Nanachi bone hierarchy.");
                Matrix4x4 local = Matrix4x4.TRS(bone.Position, bone.Rotation, Vector3.one);
                // For example, a root at (0,1,0) and an unrotated child with local position
                // (0,0.5,0) put the child at (0,1.5,0).
                absolute[i] = bone.Parent < 0 ? local : absolute[bone.Parent] * local;
                bone.RestRotation = absolute[i].rotation;
                // The inverses become every mesh's bindposes, so bone index i in the weights
                // refers to Bones[i].
                inverse[i] = absolute[i].inverse;
                Bones[i] = bone;
            }
            return inverse;
        }

        private static Material[] ReadMaterials(BinaryReader reader, int count, string directory, List<UnityEngine.Object> created)
        {
            // The first shader found is used for all materials.
            Shader shader = Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard") ?? Shader.Find("Unlit/Texture");
            if (!shader) throw new InvalidOperationException("No supported shader for Nanachi was loaded.");
            // The key includes the linear flag, so a PNG used as both colour and normal map loads
            // twice, once in sRGB and once linear, while repeated uses share one texture.
            Dictionary<Tuple<string, bool>, Texture2D> textures = new Dictionary<Tuple<string, bool>, Texture2D>();
            Material[] result = new Material[count];
            for (int i = 0; i < count; i++)
            {
                Material material = new Material(shader) { name = "Nanachi " + ReadString(reader) };
                created.Add(material);
                Texture2D color = Texture(ReadString(reader), false), normal = Texture(ReadString(reader), true);
                material.mainTexture = color;
                // Each property is set only if the shader has it, since the fallback shaders
                // expose different ones.
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                // 0 is Unity's CullMode.Off, so both faces are drawn.
                if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0);

                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);

                if (normal && material.HasProperty("_BumpMap"))
                {
                    material.SetTexture("_BumpMap", normal);
                    material.EnableKeyword("_NORMALMAP");
                }
                if (normal && material.HasProperty("_NormalTex"))
                {
                    material.SetTexture("_NormalTex", normal);
                    if (material.HasProperty("_NormalStrength")) material.SetFloat("_NormalStrength", 0.75f);
                }
                result[i] = material;
            }
            return result;

            Texture2D Texture(string name, bool linear)
            {
                // An empty name means the material has no texture in that slot.
                if (name.Length == 0) return null;
                // Only a bare .png file name with no directory part is accepted, so it resolves
                // inside the model directory.
                if (Path.GetFileName(name) != name || !name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unexpected texture name in the Nanachi model.");
                if (textures.TryGetValue(Tuple.Create(name, linear), out Texture2D existing)) return existing;
                // The texture is listed before LoadImage so that a failed load still gets
                // destroyed; the 2x2 size is replaced by the image's own size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name, anisoLevel = 4 };
                created.Add(texture);
                if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(directory, name)), true)) throw new InvalidDataException("Unreadable Nanachi texture: " + name);
                textures.Add(Tuple.Create(name, linear), texture);
                return texture;
            }
        }

        private static Part ReadMesh(BinaryReader reader, Matrix4x4[] bind, Material[] materials, List<UnityEngine.Object> created)
        {
            string name = ReadString(reader);
            // The 65535 cap keeps vertex indices within the default 16-bit index format.
            int vertexCount = Count(reader, 3, ushort.MaxValue), submeshes = Count(reader, 1, materials.Length);
            Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            BoneWeight[] weights = new BoneWeight[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                vertices[i] = ReadVector(reader);
                normals[i] = ReadVector(reader);
                uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                // Bone indices are checked against the bone count, but the weights are taken as
                // read.
                weights[i] = new BoneWeight { boneIndex0 = Count(reader, 0, bind.Length - 1), boneIndex1 = Count(reader, 0, bind.Length - 1), boneIndex2 = Count(reader, 0, bind.Length - 1), boneIndex3 = Count(reader, 0, bind.Length - 1), weight0 = reader.ReadSingle(), weight1 = reader.ReadSingle(), weight2 = reader.ReadSingle(), weight3 = reader.ReadSingle() };
            }
            Mesh mesh = new Mesh { name = "Nanachi " + name }; created.Add(mesh);
            // subMeshCount must be set before SetTriangles uses indices up to submeshes-1.
            mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.bindposes = bind; mesh.boneWeights = weights; mesh.subMeshCount = submeshes;
            Part part = new Part { Mesh = mesh, Materials = new Material[submeshes] };
            for (int i = 0; i < submeshes; i++)
            {
                part.Materials[i] = materials[Count(reader, 0, materials.Length - 1)];
                int[] triangles = new int[Count(reader, 3, 300000)];
                for (int j = 0; j < triangles.Length; j++) triangles[j] = Count(reader, 0, vertexCount - 1);
                // Bounds are skipped here and computed once after all submeshes are set.
                mesh.SetTriangles(triangles, i, false);
            }
            // Tangents need the normals and UVs set earlier and are used by normal mapping.
            mesh.RecalculateBounds(); mesh.RecalculateTangents();
            return part;
        }

        /// <summary>
        /// Reads an int32 and checks it against an inclusive range; for example, with 4 bones
        /// Count(reader, 0, 3) accepts 0 to 3.
        /// </summary>
        private static int Count(BinaryReader reader, int min, int max)
        {
            int value = reader.ReadInt32();
            if (value < min || value > max) throw new InvalidDataException("Invalid index or size in the Nanachi model.");
            return value;
        }

        private static string ReadString(BinaryReader reader)
        {
            // Strings are UTF-8, prefixed by a byte length of 0 to 1024.
            int length = Count(reader, 0, 1024);
            byte[] bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short read is caught here.
            if (bytes.Length != length) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        private static Vector3 ReadVector(BinaryReader reader) => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

        /// <summary>
        /// RestRotation is the world rotation taken from the accumulated bind transform, and Parent
        /// is -1 only for the root.
        /// </summary>
        internal sealed class Bone { internal int Parent; internal string Name = string.Empty; internal Vector3 Position; internal Quaternion Rotation, RestRotation; }
        /// <summary>
        /// Materials[i] is the material for submesh i of Mesh.
        /// </summary>
        internal sealed class Part { internal Mesh Mesh; internal Material[] Materials = Array.Empty<Material>(); }
    }
}
