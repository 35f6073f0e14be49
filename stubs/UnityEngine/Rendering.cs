// Stand-in for the Unity engine API: renderers, sprites, materials, meshes, textures and cameras are data holders; nothing
// is drawn. Textures keep their pixels on the CPU (EncodeToPNG / LoadImage read and write real PNG files), cameras do the
// viewport / world / screen arithmetic, and a screenshot is a blank PNG of the screen's size.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum SpriteMaskInteraction { None = 0, VisibleInsideMask = 1, VisibleOutsideMask = 2 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Renderer : Component
    {
        private Material sharedMaterialValue;
        private Material instancedMaterial;

        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public Material sharedMaterial
        {
            get => sharedMaterialValue;
            set => sharedMaterialValue = value;
        }

        public Material material
        {
            get
            {
                if (sharedMaterialValue != null && !ReferenceEquals(sharedMaterialValue, instancedMaterial))
                {
                    instancedMaterial = new Material(sharedMaterialValue) { name = sharedMaterialValue.name + " (Instance)" };
                    sharedMaterialValue = instancedMaterial;
                }

                return sharedMaterialValue;
            }
            set
            {
                sharedMaterialValue = value;
                instancedMaterial = value;
            }
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteMaskInteraction maskInteraction { get; set; }
    }

    public class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
        public bool isCustomRangeActive { get; set; }
        public int frontSortingLayerID { get; set; }
        public int frontSortingOrder { get; set; }
        public int backSortingLayerID { get; set; }
        public int backSortingOrder { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Mathf.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }

            positions[index] = position;
        }

        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, this.positions, Mathf.Min(positions.Length, this.positions.Length));
        }
    }

    public class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }
        public Vector2 pivot { get; private set; }

        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size;
                Vector2 center = (size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x / pixelsPerUnit, size.y / pixelsPerUnit, 0.2f));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null)
            {
                Debug.LogError("Sprite.Create: the texture is null.");
                return null;
            }

            if (rect.x < 0f || rect.y < 0f || rect.width <= 0f || rect.height <= 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }

            if (pixelsPerUnit <= 0f)
            {
                Debug.LogError("Sprite.Create: pixelsPerUnit must be set to a positive non-zero value.");
                return null;
            }

            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
        }
    }

    public class Texture : Object
    {
        protected Texture()
        {
        }

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private TextureFormat format;
        private Color[] pixels;
        private bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[Mathf.Max(0, width) * Mathf.Max(0, height)];
        }

        public static Texture2D whiteTexture => white != null ? white : white = Filled("UnityWhite", Color.white);

        /// <summary>
        /// Unity's Texture2D also has GetPixel and GetPixels, but this class has no public way to
        /// read stored colours back except EncodeToPNG.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => Pixels()[Index(x, y)] = Stored(color);

        public void SetPixels(Color[] colors)
        {
            Color[] target = Pixels();
            if (colors == null || colors.Length != target.Length)
            {
                throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            }

            for (int i = 0; i < target.Length; i++)
            {
                target[i] = Stored(colors[i]);
            }
        }

        /// <summary>
        /// updateMipmaps is ignored, as no mip levels are kept. Apply only checks that the texture
        /// is readable and, when makeNoLongerReadable is true, marks it unreadable. After that,
        /// pixel access throws InvalidOperationException, where Unity throws UnityException.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Pixels();
            if (makeNoLongerReadable)
            {
                readable = false;
            }
        }

        internal Color[] Pixels()
        {
            if (!readable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            }

            int count = Mathf.Max(0, width) * Mathf.Max(0, height);
            if (pixels.Length != count)
            {
                pixels = new Color[count];
            }

            return pixels;
        }

        internal void Replace(int newWidth, int newHeight, Color[] newPixels, TextureFormat newFormat, bool stillReadable)
        {
            width = newWidth;
            height = newHeight;
            format = newFormat;
            pixels = newPixels;
            readable = stillReadable;
        }

        private int Index(int x, int y) => Wrap(y, height) * width + Wrap(x, width);

        private int Wrap(int value, int size)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat:
                    return ((value % size) + size) % size;
                case TextureWrapMode.Mirror:
                    int period = ((value % (2 * size)) + 2 * size) % (2 * size);
                    return period < size ? period : 2 * size - 1 - period;
                case TextureWrapMode.MirrorOnce:
                    int mirrored = value < 0 ? -value - 1 : value;
                    return Mathf.Clamp(mirrored, 0, size - 1);
                default:
                    return Mathf.Clamp(value, 0, size - 1);
            }
        }

        private Color Stored(Color c)
        {
            if (format == TextureFormat.RGBAHalf || format == TextureFormat.RGBAFloat)
            {
                return c;
            }

            return new Color(Png.ToByte(c.r) / 255f, Png.ToByte(c.g) / 255f, Png.ToByte(c.b) / 255f, format == TextureFormat.RGB24 ? 1f : Png.ToByte(c.a) / 255f);
        }

        private static Texture2D Filled(string textureName, Color color)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = textureName };
            Array.Fill(texture.pixels, color);
            return texture;
        }
    }

    public class RenderTexture : Texture
    {
        private bool created;

        /// <summary>
        /// depth and format are dropped, whereas Unity's RenderTexture keeps them as its depth and
        /// format properties.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Only a flag is set and success reported, while Unity's Create allocates the texture on
        /// the GPU.
        /// </summary>
        public bool Create() => created = true;
        public void Release() => created = false;
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Every texture is written as 8-bit RGBA, so an RGB24 texture gains an alpha channel that
        /// Unity's EncodeToPNG leaves out. Float formats are clamped to 0..1 and rounded to bytes.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => Png.Encode(tex.width, tex.height, tex.Pixels());

        /// <summary>
        /// Only 8-bit, non-interlaced PNG data is understood here, and chunk checksums are not
        /// checked, while Unity's LoadImage also reads JPG. On success the texture takes the
        /// image's size and becomes RGBA32 if the image has alpha or a transparency chunk, else
        /// RGB24.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || !Png.TryDecode(data, out int width, out int height, out Color[] pixels, out bool hasAlpha))
            {
                return false;
            }

            tex.Replace(width, height, pixels, hasAlpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, !markNonReadable);
            return true;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// The file is written at once, filled with opaque black, and missing folders are created.
        /// Unity captures the rendered frame and writes it at the end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            int scale = Mathf.Max(1, superSize);
            int width = Screen.width * scale;
            int height = Screen.height * scale;
            var blank = new Color[width * height];
            Array.Fill(blank, Color.black);
            string path = Path.GetFullPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Png.Encode(width, height, blank));
        }
    }

    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] crcTable;

        internal static byte ToByte(float value) => (byte)Math.Round(Mathf.Clamp01(value) * 255f);

        internal static byte[] Encode(int width, int height, Color[] pixels)
        {
            int stride = width * 4 + 1;
            var raw = new byte[stride * height];
            for (int row = 0; row < height; row++)
            {
                int source = (height - 1 - row) * width;
                int target = row * stride + 1;
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels[source + x];
                    raw[target++] = ToByte(c.r);
                    raw[target++] = ToByte(c.g);
                    raw[target++] = ToByte(c.b);
                    raw[target++] = ToByte(c.a);
                }
            }

            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, true))
            {
                zlib.Write(raw, 0, raw.Length);
            }

            var header = new byte[13];
            WriteUInt(header, 0, (uint)width);
            WriteUInt(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 6;
            var output = new MemoryStream();
            output.Write(Signature, 0, Signature.Length);
            WriteChunk(output, "IHDR", header);
            WriteChunk(output, "IDAT", compressed.ToArray());
            WriteChunk(output, "IEND", new byte[0]);
            return output.ToArray();
        }

        internal static bool TryDecode(byte[] data, out int width, out int height, out Color[] pixels, out bool hasAlpha)
        {
            width = height = 0;
            pixels = null;
            hasAlpha = false;
            if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature))
            {
                return false;
            }

            int depth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, transparency = null;
            var idat = new MemoryStream();
            int offset = 8;
            while (offset + 12 <= data.Length)
            {
                int length = (int)ReadUInt(data, offset);
                string type = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
                if (length < 0 || offset + 12 + length > data.Length)
                {
                    return false;
                }

                int body = offset + 8;
                if (type == "IHDR")
                {
                    width = (int)ReadUInt(data, body);
                    height = (int)ReadUInt(data, body + 4);
                    depth = data[body + 8];
                    colorType = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (type == "PLTE")
                {
                    palette = data.AsSpan(body, length).ToArray();
                }
                else if (type == "tRNS")
                {
                    transparency = data.AsSpan(body, length).ToArray();
                }
                else if (type == "IDAT")
                {
                    idat.Write(data, body, length);
                }
                else if (type == "IEND")
                {
                    break;
                }

                offset += 12 + length;
            }

            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (width <= 0 || height <= 0 || depth != 8 || channels == 0 || interlace != 0 || (colorType == 3 && palette == null))
            {
                return false;
            }

            int stride = width * channels;
            var raw = new byte[(stride + 1) * height];
            try
            {
                idat.Position = 0;
                using var zlib = new ZLibStream(idat, CompressionMode.Decompress);
                zlib.ReadExactly(raw, 0, raw.Length);
            }
            catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException)
            {
                return false;
            }

            var previous = new byte[stride];
            var current = new byte[stride];
            pixels = new Color[width * height];
            for (int row = 0; row < height; row++)
            {
                int start = row * (stride + 1);
                byte filter = raw[start];
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= channels ? current[i - channels] : 0;
                    int up = previous[i];
                    int upLeft = i >= channels ? previous[i - channels] : 0;
                    int predictor = filter switch { 0 => 0, 1 => left, 2 => up, 3 => (left + up) / 2, 4 => Paeth(left, up, upLeft), _ => -1 };
                    if (predictor < 0)
                    {
                        pixels = null;
                        return false;
                    }

                    current[i] = (byte)(raw[start + 1 + i] + predictor);
                }

                int target = (height - 1 - row) * width;
                for (int x = 0; x < width; x++)
                {
                    int p = x * channels;
                    byte r, g, b, a = 255;
                    switch (colorType)
                    {
                        case 0:
                            r = g = b = current[p];
                            a = transparency != null && transparency.Length >= 2 && transparency[1] == r ? (byte)0 : (byte)255;
                            break;
                        case 2:
                            r = current[p];
                            g = current[p + 1];
                            b = current[p + 2];
                            if (transparency != null && transparency.Length >= 6 && transparency[1] == r && transparency[3] == g && transparency[5] == b)
                            {
                                a = 0;
                            }

                            break;
                        case 3:
                            int entry = current[p];
                            if (entry * 3 + 2 >= palette.Length)
                            {
                                pixels = null;
                                return false;
                            }

                            r = palette[entry * 3];
                            g = palette[entry * 3 + 1];
                            b = palette[entry * 3 + 2];
                            a = transparency != null && entry < transparency.Length ? transparency[entry] : (byte)255;
                            break;
                        case 4:
                            r = g = b = current[p];
                            a = current[p + 1];
                            break;
                        default:
                            r = current[p];
                            g = current[p + 1];
                            b = current[p + 2];
                            a = current[p + 3];
                            break;
                    }

                    pixels[target + x] = new Color(r / 255f, g / 255f, b / 255f, a / 255f);
                }

                (previous, current) = (current, previous);
            }

            hasAlpha = colorType == 4 || colorType == 6 || transparency != null;
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void WriteChunk(Stream output, string type, byte[] body)
        {
            var buffer = new byte[body.Length + 12];
            WriteUInt(buffer, 0, (uint)body.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, buffer, 4);
            Array.Copy(body, 0, buffer, 8, body.Length);
            WriteUInt(buffer, body.Length + 8, Crc(buffer, 4, body.Length + 4));
            output.Write(buffer, 0, buffer.Length);
        }

        private static uint Crc(byte[] buffer, int start, int count)
        {
            if (crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }

                    table[n] = c;
                }

                crcTable = table;
            }

            uint crc = 0xFFFFFFFFu;
            for (int i = start; i < start + count; i++)
            {
                crc = crcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            }

            return crc ^ 0xFFFFFFFFu;
        }

        private static void WriteUInt(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint ReadUInt(byte[] buffer, int offset) => (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        /// <summary>
        /// Any non-empty name yields a shader, created and cached on first request, so a missing
        /// shader is never reported, whereas Unity's Shader.Find returns null for a name it can't
        /// find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (!Loaded.TryGetValue(name, out Shader shader) || shader == null)
            {
                Loaded[name] = shader = new Shader { name = name };
            }

            return shader;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>
        /// Only name, shader, main texture and colour are copied. Unity's copy also carries every
        /// other shader property and keyword.
        /// </summary>
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            color = source.color;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private int[] triangleArray = new int[0];

        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Bounds bounds { get; set; }

        /// <summary>
        /// Assigning triangles leaves bounds untouched here, so bounds change only through
        /// RecalculateBounds or the bounds setter; Unity recalculates the bounds automatically on
        /// this assignment.
        /// </summary>
        public int[] triangles
        {
            get => (int[])triangleArray.Clone();
            set
            {
                int[] indices = value ?? new int[0];
                if (indices.Length % 3 != 0 || Array.Exists(indices, i => i < 0 || i >= vertexArray.Length))
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices, or the index count is not a multiple of 3.");
                    return;
                }

                triangleArray = (int[])indices.Clone();
            }
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                bounds = default;
                return;
            }

            var result = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 vertex in vertexArray)
            {
                result.Encapsulate(vertex);
            }

            bounds = result;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The perspective maths always uses this fixed 60-degree vertical field of view, and this
        /// class lacks the settable fieldOfView of Unity's Camera.
        /// </summary>
        private const float DefaultFieldOfView = 60f;
        private float? aspectOverride;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// Once set, the aspect stays overridden, since there is no ResetAspect, which in Unity
        /// returns to the pixel-rect ratio.
        /// </summary>
        public float aspect
        {
            get => aspectOverride ?? (pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f);
            set => aspectOverride = value;
        }

        public Rect pixelRect
        {
            get
            {
                float targetWidth = targetTexture != null ? targetTexture.width : Screen.width;
                float targetHeight = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                float xMin = Mathf.Clamp01(r.xMin), yMin = Mathf.Clamp01(r.yMin);
                float xMax = Mathf.Clamp01(r.xMax), yMax = Mathf.Clamp01(r.yMax);
                return new Rect(xMin * targetWidth, yMin * targetHeight, Mathf.Max(0f, xMax - xMin) * targetWidth, Mathf.Max(0f, yMax - yMin) * targetHeight);
            }
            set
            {
                float targetWidth = targetTexture != null ? targetTexture.width : Screen.width;
                float targetHeight = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / targetWidth, value.y / targetHeight, value.width / targetWidth, value.height / targetHeight);
            }
        }

        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera.isActiveAndEnabled && camera.gameObject.tag == "MainCamera")
                    {
                        return camera;
                    }
                }

                return null;
            }
        }

        public static Camera[] allCameras => Array.FindAll(FindObjectsByType<Camera>(FindObjectsSortMode.None), c => c.isActiveAndEnabled);

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfHeight = HalfHeightAt(position.z);
            var local = new Vector3((position.x - 0.5f) * 2f * halfHeight * aspect, (position.y - 0.5f) * 2f * halfHeight, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = HalfHeightAt(local.z);
            return new Vector3(local.x / (2f * halfHeight * aspect) + 0.5f, local.y / (2f * halfHeight) + 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            Rect pixels = pixelRect;
            return new Vector3(pixels.x + viewport.x * pixels.width, pixels.y + viewport.y * pixels.height, viewport.z);
        }

        private float HalfHeightAt(float distance) => orthographic ? orthographicSize : distance * Mathf.Tan(DefaultFieldOfView * 0.5f * Mathf.Deg2Rad);
    }
}
