// The plainest valid result files the stand-in servers hand back where a real server would run an AI model or a render:
// built from the request (a colour from the source image or the prompt, the height asked for), never from a model.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using StbImageSharp;
using StbImageWriteSharp;

namespace Servers
{
    public static class Artefacts
    {
        /// <summary>The skeleton of a rigged model: Mixamo bone name, parent index, joint and tip (x, y as parts of the height), thickness.</summary>
        private static readonly (string Name, int Parent, float X, float Y, float TipX, float TipY, float Width)[] Bones =
        {
            ("Hips", -1, 0f, 0.53f, 0f, 0.58f, 0.16f),
            ("Spine", 0, 0f, 0.58f, 0f, 0.64f, 0.15f),
            ("Spine1", 1, 0f, 0.64f, 0f, 0.70f, 0.16f),
            ("Spine2", 2, 0f, 0.70f, 0f, 0.80f, 0.18f),
            ("Neck", 3, 0f, 0.80f, 0f, 0.86f, 0.05f),
            ("Head", 4, 0f, 0.86f, 0f, 1f, 0.12f),
            ("LeftShoulder", 3, 0.02f, 0.80f, 0.10f, 0.80f, 0.05f),
            ("LeftArm", 6, 0.10f, 0.80f, 0.25f, 0.80f, 0.05f),
            ("LeftForeArm", 7, 0.25f, 0.80f, 0.38f, 0.80f, 0.045f),
            ("LeftHand", 8, 0.38f, 0.80f, 0.45f, 0.80f, 0.04f),
            ("RightShoulder", 3, -0.02f, 0.80f, -0.10f, 0.80f, 0.05f),
            ("RightArm", 10, -0.10f, 0.80f, -0.25f, 0.80f, 0.05f),
            ("RightForeArm", 11, -0.25f, 0.80f, -0.38f, 0.80f, 0.045f),
            ("RightHand", 12, -0.38f, 0.80f, -0.45f, 0.80f, 0.04f),
            ("LeftUpLeg", 0, 0.06f, 0.52f, 0.06f, 0.28f, 0.07f),
            ("LeftLeg", 14, 0.06f, 0.28f, 0.06f, 0.05f, 0.06f),
            ("LeftFoot", 15, 0.06f, 0.05f, 0.06f, 0f, 0.06f),
            ("RightUpLeg", 0, -0.06f, 0.52f, -0.06f, 0.28f, 0.07f),
            ("RightLeg", 17, -0.06f, 0.28f, -0.06f, 0.05f, 0.06f),
            ("RightFoot", 18, -0.06f, 0.05f, -0.06f, 0f, 0.06f),
        };

        /// <summary>A colour that stands for a text (a prompt, a name): the first bytes of its hash.</summary>
        public static (byte R, byte G, byte B) ColourOf(string text)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            return (hash[0], hash[1], hash[2]);
        }

        /// <summary>The bytes of a "data:&lt;type&gt;;base64,..." URI, or null.</summary>
        public static byte[] FromDataUri(string uri)
        {
            var comma = uri?.IndexOf(";base64,", StringComparison.Ordinal) ?? -1;
            if (uri == null || !uri.StartsWith("data:", StringComparison.Ordinal) || comma < 0) return null;
            try { return Convert.FromBase64String(uri.Substring(comma + 8)); }
            catch (FormatException) { return null; }
        }

        /// <summary>The media type of an image by its first bytes: JPEG or else PNG.</summary>
        public static string TypeOf(byte[] image) => image.Length > 2 && image[0] == 0xFF && image[1] == 0xD8 ? "image/jpeg" : "image/png";

        public static string ExtensionOf(byte[] image) => TypeOf(image) == "image/jpeg" ? ".jpg" : ".png";

        /// <summary>The average colour of a PNG/JPEG image, or the colour of <paramref name="fallback"/> if it cannot be read.</summary>
        public static (byte R, byte G, byte B) AverageColour(byte[] image, string fallback)
        {
            var decoded = Decode(image);
            if (decoded == null) return ColourOf(fallback);
            long r = 0, g = 0, b = 0, n = decoded.Width * decoded.Height;
            for (var i = 0; i < decoded.Data.Length; i += 4)
            {
                r += decoded.Data[i];
                g += decoded.Data[i + 1];
                b += decoded.Data[i + 2];
            }
            return ((byte)(r / n), (byte)(g / n), (byte)(b / n));
        }

        /// <summary>A PNG of one colour.</summary>
        public static byte[] Png(int width, int height, (byte R, byte G, byte B) colour)
        {
            var pixels = new byte[width * height * 4];
            for (var i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = colour.R;
                pixels[i + 1] = colour.G;
                pixels[i + 2] = colour.B;
                pixels[i + 3] = 255;
            }
            return EncodePng(pixels, width, height);
        }

        /// <summary>
        /// The source image with a rectangle (top-left origin) half blended with a colour: the edit an expression job
        /// makes, at the source's size. A source that cannot be read gives a 512x512 image of the colour.
        /// </summary>
        public static byte[] TintRegion(byte[] source, int x, int y, int width, int height, (byte R, byte G, byte B) colour)
        {
            var decoded = Decode(source);
            if (decoded == null) return Png(512, 512, colour);
            if (width <= 0 || height <= 0) (x, y, width, height) = (0, 0, decoded.Width, decoded.Height);
            var pixels = decoded.Data;
            for (var row = Math.Max(0, y); row < Math.Min(decoded.Height, y + height); row++)
            {
                for (var column = Math.Max(0, x); column < Math.Min(decoded.Width, x + width); column++)
                {
                    var i = (row * decoded.Width + column) * 4;
                    pixels[i] = (byte)((pixels[i] + colour.R) / 2);
                    pixels[i + 1] = (byte)((pixels[i + 1] + colour.G) / 2);
                    pixels[i + 2] = (byte)((pixels[i + 2] + colour.B) / 2);
                }
            }
            return EncodePng(pixels, decoded.Width, decoded.Height);
        }

        /// <summary>A WAV file: PCM16 mono at 16 kHz, a sine tone.</summary>
        public static byte[] Wav(double seconds, double hertz)
        {
            const int rate = 16000;
            var count = (int)(rate * seconds);
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + count * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(rate);
            writer.Write(rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(count * 2);
            // Every WAV is the same fixed-amplitude sine tone: the caller sets only its length and
            // pitch, so it carries no speech.
            for (var i = 0; i < count; i++) writer.Write((short)(Math.Sin(2 * Math.PI * hertz * i / rate) * 6000));
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>An MP4 with no samples: the file-type box and a movie header with one video track, so that a player
        /// reads its length and picture size (the first frame's, or 1280x720).</summary>
        public static byte[] Mp4(double seconds, byte[] firstFrame)
        {
            static byte[] U32(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
            static byte[] Box(string type, params byte[][] parts) =>
                U32(8 + parts.Sum(p => p.Length)).Concat(Encoding.ASCII.GetBytes(type)).Concat(parts.SelectMany(p => p)).ToArray();
            var frame = Decode(firstFrame);
            var (width, height) = frame != null ? (frame.Width, frame.Height) : (1280, 720);
            var matrix = new[] { 0x10000, 0, 0, 0, 0x10000, 0, 0, 0, 0x40000000 }.SelectMany(U32).ToArray();
            var duration = U32((int)(seconds * 1000));
            var mvhd = Box("mvhd", new byte[12], U32(1000), duration, U32(0x10000), new byte[] { 1, 0 }, new byte[10], matrix, new byte[24], U32(2));
            var tkhd = Box("tkhd", U32(3), new byte[8], U32(1), new byte[4], duration, new byte[16], matrix, U32(width << 16), U32(height << 16));
            return Box("ftyp", Encoding.ASCII.GetBytes("isom"), U32(0x200), Encoding.ASCII.GetBytes("isommp41"))
                .Concat(Box("moov", mvhd, Box("trak", tkhd))).ToArray();
        }

        /// <summary>An FBX placeholder: an ASCII FBX 7.4 header with no objects.</summary>
        public static byte[] Fbx(string name) => Encoding.ASCII.GetBytes(
            $"; FBX 7.4.0 project file\n; stand-in placeholder: {name}\nFBXHeaderExtension:  {{\n\tFBXHeaderVersion: 1003\n\tFBXVersion: 7400\n}}\n");

        /// <summary>A voice model archive: a ZIP with model.onnx, an ONNX graph that passes its input through (Identity).</summary>
        public static byte[] VoiceModelZip(string caption)
        {
            static byte[] Varint(long value)
            {
                var bytes = new List<byte>();
                for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
                bytes.Add((byte)value);
                return bytes.ToArray();
            }
            static byte[] Field(int number, object value) => value is long n
                ? Varint(number << 3).Concat(Varint(n)).ToArray()
                : Varint((number << 3) | 2).Concat(Varint(((byte[])value).Length)).Concat((byte[])value).ToArray();
            static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);
            static byte[] Tensor(string name) => Field(1, Text(name)).Concat(Field(2, Field(1, Field(1, 1L)))).ToArray();
            var node = Field(1, Text("input")).Concat(Field(2, Text("output"))).Concat(Field(4, Text("Identity"))).ToArray();
            var graph = Field(1, node).Concat(Field(2, Text("voice"))).Concat(Field(11, Tensor("input"))).Concat(Field(12, Tensor("output"))).ToArray();
            // The model holds no weights. Its graph's only node copies input to output, and the
            // caption goes only into the model's doc-string field, padded to 1024 characters.
            var model = Field(1, 8L).Concat(Field(2, Text("stand-in"))).Concat(Field(6, Text(("stand-in voice model: " + caption).PadRight(1024))))
                .Concat(Field(7, graph)).Concat(Field(8, Field(2, 13L))).ToArray();
            using var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                using var entry = zip.CreateEntry("model.onnx", CompressionLevel.NoCompression).Open();
                entry.Write(model, 0, model.Length);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// A GLB of a box figure, one box per bone, textured with one colour, <paramref name="height"/> metres tall, standing
        /// on the origin and facing +Z. Rigged: a skin on "mixamorig:*" joints; with a clip name, a one-second leg swing.
        /// </summary>
        public static byte[] Glb(string name, (byte R, byte G, byte B) colour, float height, bool rigged, string clip = null)
        {
            var model = ModelRoot.CreateModel();
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var joints = new List<ushort>();
            var indices = new List<uint>();
            // Every figure has the same twenty-bone box shape. The request changes only its name,
            // colour, height and whether it is rigged and animated.
            for (var bone = 0; bone < Bones.Length; bone++)
            {
                var (_, _, x, y, tipX, tipY, width) = Bones[bone];
                var min = new Vector3(Math.Min(x, tipX) - width / 2, Math.Min(y, tipY), -width / 2) * height;
                var max = new Vector3(Math.Max(x, tipX) + width / 2, Math.Max(y, tipY), width / 2) * height;
                if (tipY == y) (min.Y, max.Y) = ((y - width / 2) * height, (y + width / 2) * height);
                var first = positions.Count;
                // The head's faces are a grid, so that the face has vertices enough to find its front.
                AddBox(min, max, positions, normals, uvs, indices, Bones[bone].Name == "Head" ? 8 : 1);
                for (var v = first; v < positions.Count; v++) joints.AddRange(new[] { (ushort)bone, (ushort)0, (ushort)0, (ushort)0 });
            }

            var material = model.CreateMaterial(name);
            material.InitializePBRMetallicRoughness();
            var image = model.UseImage(new MemoryImage(Png(4, 4, colour)));
            material.FindChannel("BaseColor").Value.SetTexture(0, model.UseTexture(image, null));
            var primitive = model.CreateMesh(name).CreatePrimitive();
            primitive.Material = material;
            primitive.SetVertexAccessor("POSITION", Accessor(model, positions.ToArray(), positions.Count, DimensionType.VEC3, EncodingType.FLOAT));
            primitive.GetVertexAccessor("POSITION").UpdateBounds();
            primitive.SetVertexAccessor("NORMAL", Accessor(model, normals.ToArray(), normals.Count, DimensionType.VEC3, EncodingType.FLOAT));
            primitive.SetVertexAccessor("TEXCOORD_0", Accessor(model, uvs.ToArray(), uvs.Count, DimensionType.VEC2, EncodingType.FLOAT));
            var indexAccessor = model.CreateAccessor();
            indexAccessor.SetIndexData(View(model, indices.ToArray(), BufferMode.ELEMENT_ARRAY_BUFFER), 0, indices.Count, IndexEncodingType.UNSIGNED_INT);
            primitive.SetIndexAccessor(indexAccessor);

            var scene = model.UseScene("Scene");
            var body = scene.CreateNode(name);
            body.Mesh = primitive.LogicalParent;
            if (!rigged) return model.WriteGLB().ToArray();

            var weights = Enumerable.Repeat(new Vector4(1, 0, 0, 0), positions.Count).ToArray();
            primitive.SetVertexAccessor("JOINTS_0", Accessor(model, joints.ToArray(), positions.Count, DimensionType.VEC4, EncodingType.UNSIGNED_SHORT));
            primitive.SetVertexAccessor("WEIGHTS_0", Accessor(model, weights, positions.Count, DimensionType.VEC4, EncodingType.FLOAT));
            var nodes = new Node[Bones.Length];
            for (var bone = 0; bone < Bones.Length; bone++)
            {
                var (boneName, parent, x, y, _, _, _) = Bones[bone];
                var offset = parent < 0 ? Vector2.Zero : new Vector2(Bones[parent].X, Bones[parent].Y);
                nodes[bone] = parent < 0 ? scene.CreateNode("mixamorig:" + boneName) : nodes[parent].CreateNode("mixamorig:" + boneName);
                nodes[bone].LocalTransform = new SharpGLTF.Transforms.AffineTransform(null, null, new Vector3(x - offset.X, y - offset.Y, 0) * height);
            }
            var skin = model.CreateSkin("Armature");
            skin.BindJoints(Matrix4x4.Identity, nodes);
            body.Skin = skin;
            if (clip != null)
            {
                var swing = model.CreateAnimation(clip);
                Quaternion Pitch(float degrees) => Quaternion.CreateFromAxisAngle(Vector3.UnitX, degrees * MathF.PI / 180f);
                swing.CreateRotationChannel(nodes[14], new Dictionary<float, Quaternion> { [0f] = Pitch(20), [0.5f] = Pitch(-20), [1f] = Pitch(20) }, true);
                swing.CreateRotationChannel(nodes[17], new Dictionary<float, Quaternion> { [0f] = Pitch(-20), [0.5f] = Pitch(20), [1f] = Pitch(-20) }, true);
            }
            return model.WriteGLB().ToArray();
        }

        private static void AddBox(Vector3 min, Vector3 max, List<Vector3> positions, List<Vector3> normals, List<Vector2> uvs, List<uint> indices, int divisions)
        {
            // Each face: its normal and one axis across it; the other axis makes (u x v) point along the normal.
            foreach (var (normal, u) in new[] { (Vector3.UnitX, Vector3.UnitY), (-Vector3.UnitX, Vector3.UnitZ), (Vector3.UnitY, Vector3.UnitZ),
                (-Vector3.UnitY, Vector3.UnitX), (Vector3.UnitZ, Vector3.UnitX), (-Vector3.UnitZ, Vector3.UnitY) })
            {
                var v = Vector3.Cross(normal, u);
                var first = (uint)positions.Count;
                for (var j = 0; j <= divisions; j++)
                    for (var i = 0; i <= divisions; i++)
                    {
                        float a = 2f * i / divisions - 1, b = 2f * j / divisions - 1;
                        var corner = (normal + a * u + b * v + Vector3.One) / 2;
                        positions.Add(min + corner * (max - min));
                        normals.Add(normal);
                        uvs.Add(new Vector2((a + 1) / 2, (1 - b) / 2));
                    }
                var row = (uint)divisions + 1;
                for (uint j = 0; j < divisions; j++)
                    for (uint i = 0; i < divisions; i++)
                    {
                        var corner = first + j * row + i;
                        indices.AddRange(new[] { corner, corner + 1, corner + row + 1, corner, corner + row + 1, corner + row });
                    }
            }
        }

        private static Accessor Accessor<T>(ModelRoot model, T[] data, int count, DimensionType dimensions, EncodingType encoding) where T : struct
        {
            var accessor = model.CreateAccessor();
            accessor.SetVertexData(View(model, data, BufferMode.ARRAY_BUFFER), 0, count, dimensions, encoding, false);
            return accessor;
        }

        private static BufferView View<T>(ModelRoot model, T[] data, BufferMode mode) where T : struct =>
            model.UseBufferView(MemoryMarshal.AsBytes(data.AsSpan()).ToArray(), 0, null, 0, mode);

        private static ImageResult Decode(byte[] image)
        {
            if (image == null || image.Length == 0) return null;
            try { return ImageResult.FromMemory(image, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return null; }
        }

        private static byte[] EncodePng(byte[] rgba, int width, int height)
        {
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }
}
