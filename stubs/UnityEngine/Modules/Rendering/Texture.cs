// Stand-in for the Unity engine (CoreModule: Texture, Texture2D, RenderTexture, Sprite): Texture2D pixels are real and can be written and read; nothing is rendered into a RenderTexture.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        R8 = 63,
        RG16 = 62
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        ARGB2101010 = 8,
        DefaultHDR = 9,
        ARGB64 = 10,
        ARGBFloat = 11,
        RGFloat = 12,
        RGHalf = 13,
        RFloat = 14,
        RHalf = 15,
        R8 = 16,
        ARGBInt = 17,
        RGInt = 18,
        RInt = 19,
        BGRA32 = 20,
        RGB111110Float = 22,
        RG32 = 23,
        RGBAUShort = 24,
        RG16 = 25,
        BGRA10101010_XR = 26,
        BGR101010_XR = 27,
        R16 = 28
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed partial class Texture2D : Texture
    {
        // Raw texel bytes in the texture's format, row by row from the bottom, as the engine lays them out.
        [SerializeField] private byte[] m_Data;
        [SerializeField] private TextureFormat m_Format;
        [SerializeField] private int m_Width;
        [SerializeField] private int m_Height;

        private Texture2D()
        {
            m_Data = new byte[0];
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width;
            m_Height = height;
            m_Format = textureFormat;
            // Only the top level is allocated and mipChain and linear are ignored, so the raw data
            // holds width*height texels; in Unity a mip chain adds its smaller levels to the raw
            // data.
            m_Data = new byte[width * height * BytesPerPixel(textureFormat)];
        }

        public override int width
        {
            get => m_Width;
            set => throw new NotSupportedException("Texture2D width is not settable; use Reinitialize.");
        }

        public override int height
        {
            get => m_Height;
            set => throw new NotSupportedException("Texture2D height is not settable; use Reinitialize.");
        }

        private static int BytesPerPixel(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.Alpha8:
                case TextureFormat.R8:
                    return 1;
                case TextureFormat.ARGB4444:
                case TextureFormat.RGBA4444:
                case TextureFormat.RGB565:
                case TextureFormat.R16:
                case TextureFormat.RHalf:
                case TextureFormat.RG16:
                    return 2;
                case TextureFormat.RGB24:
                    return 3;
                case TextureFormat.RGHalf:
                case TextureFormat.RFloat:
                    return 4;
                case TextureFormat.RGBAHalf:
                case TextureFormat.RGFloat:
                    return 8;
                case TextureFormat.RGBAFloat:
                    return 16;
                // DXT1, DXT5 and other unlisted formats count as 4 bytes per texel here; in Unity
                // DXT1 and DXT5 are block-compressed at 8 and 16 bytes per 4x4 block.
                default:
                    return 4;
            }
        }

        private int Index(int x, int y)
        {
            // Coordinates outside the texture wrap or clamp, as the texture's wrap mode says.
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Mathf.Clamp(x, 0, m_Width - 1);
                y = Mathf.Clamp(y, 0, m_Height - 1);
            }
            else
            {
                x = ((x % m_Width) + m_Width) % m_Width;
                y = ((y % m_Height) + m_Height) % m_Height;
            }
            return (y * m_Width + x) * BytesPerPixel(m_Format);
        }

        private Color32 Read(int offset)
        {
            byte[] d = m_Data;
            switch (m_Format)
            {
                case TextureFormat.Alpha8:
                    return new Color32(255, 255, 255, d[offset]);
                case TextureFormat.R8:
                    return new Color32(d[offset], 0, 0, 255);
                case TextureFormat.RGB24:
                    return new Color32(d[offset], d[offset + 1], d[offset + 2], 255);
                case TextureFormat.ARGB32:
                    return new Color32(d[offset + 1], d[offset + 2], d[offset + 3], d[offset]);
                case TextureFormat.BGRA32:
                    return new Color32(d[offset + 2], d[offset + 1], d[offset], d[offset + 3]);
                default:
                    return new Color32(d[offset], d[offset + 1], d[offset + 2], BytesPerPixel(m_Format) > 3 ? d[offset + 3] : (byte)255);
            }
        }

        private void Write(int offset, Color32 c)
        {
            byte[] d = m_Data;
            switch (m_Format)
            {
                case TextureFormat.Alpha8:
                    d[offset] = c.a;
                    break;
                case TextureFormat.R8:
                    d[offset] = c.r;
                    break;
                case TextureFormat.RGB24:
                    d[offset] = c.r;
                    d[offset + 1] = c.g;
                    d[offset + 2] = c.b;
                    break;
                case TextureFormat.ARGB32:
                    d[offset] = c.a;
                    d[offset + 1] = c.r;
                    d[offset + 2] = c.g;
                    d[offset + 3] = c.b;
                    break;
                case TextureFormat.BGRA32:
                    d[offset] = c.b;
                    d[offset + 1] = c.g;
                    d[offset + 2] = c.r;
                    d[offset + 3] = c.a;
                    break;
                // Packed, half and float formats keep each channel as one raw byte here, and
                // RGBAFloat fills only 4 of its 16 bytes; Unity encodes each channel in the
                // format's own layout.
                default:
                    int n = BytesPerPixel(m_Format);
                    d[offset] = c.r;
                    if (n > 1) d[offset + 1] = c.g;
                    if (n > 2) d[offset + 2] = c.b;
                    if (n > 3) d[offset + 3] = c.a;
                    break;
            }
        }

        public Color GetPixel(int x, int y) => Read(Index(x, y));

        public void SetPixel(int x, int y, Color color) => Write(Index(x, y), color);

        public Color[] GetPixels()
        {
            Color[] colors = new Color[m_Width * m_Height];
            for (int i = 0; i < colors.Length; i++) colors[i] = Read(i * BytesPerPixel(m_Format));
            return colors;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_Width * m_Height) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) Write(i * BytesPerPixel(m_Format), colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_Width * m_Height) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) Write(i * BytesPerPixel(m_Format), colors[i]);
        }

        /// <summary>
        /// Does nothing here, as pixels only live in memory; in Unity it uploads the changed pixels
        /// to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
        }

        // Nothing is rendered, so the active render target reads back as black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int px = destX + x;
                    int py = destY + y;
                    if (px >= 0 && py >= 0 && px < m_Width && py < m_Height) Write(Index(px, py), new Color32(0, 0, 0, 255));
                }
            }
        }

        public byte[] GetRawTextureData() => (byte[])m_Data.Clone();

        // A live view of the texel bytes, as the engine gives.
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            return new NativeArray<T>(m_Data, m_Data.Length / Unsafe.SizeOf<T>());
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data == null || data.Length < m_Data.Length) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            Array.Copy(data, m_Data, m_Data.Length);
        }
    }

    public partial struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits, int mipCount)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            this.mipCount = mipCount;
            msaaSamples = 1;
        }

        public int width { get; set; }
        public int height { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int mipCount { get; set; }
        public int msaaSamples { get; set; }
    }

    public partial class RenderTexture : Texture
    {
        private bool m_Created;

        private RenderTexture()
        {
        }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            // The descriptor's graphicsFormat and mipCount are not kept here, so format stays at
            // its default; Unity builds the texture from them.
            width = desc.width;
            height = desc.height;
            depth = desc.depthBufferBits;
            antiAliasing = desc.msaaSamples;
        }

        // The render target that nothing renders into.
        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        public bool Create()
        {
            // Only sets a flag here; in Unity it allocates the texture on the GPU and returns
            // false if that fails.
            m_Created = true;
            return true;
        }

        public void Release() => m_Created = false;

        public bool IsCreated() => m_Created;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // Always makes a new texture and ignores readWrite; Unity hands back a pooled texture
            // that matches the request when one is free.
            return new RenderTexture(width, height, depthBuffer, format, readWrite);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) temp.Release();
        }
    }

    public sealed partial class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height)
            };
        }
    }
}
