// Stand-in for the AssimpNet package, which this workplace's NuGet does not serve: only the members that
// fbx2gim.cs calls. The real work is done by Debian's native Assimp (libassimp5, libassimp.so.5) through its
// C API; the imported aiScene is copied into plain managed objects and released. Offsets are those of
// Assimp 5.2's structs on 64-bit Linux (Debian's libassimp-dev headers).
namespace Assimp
{
  using System.Runtime.InteropServices;

  /// <summary>
  /// Only four of Assimp's post-processing flags are declared here; AssimpNet's enum has many more,
  /// though these four carry Assimp's own values.
  /// </summary>
  [Flags]
  public enum PostProcessSteps { JoinIdenticalVertices = 0x2, Triangulate = 0x8, LimitBoneWeights = 0x200, FlipUVs = 0x800000 }

  public class AssimpContext
  {
    bool pivots = true; // Assimp's own default
    /// <summary>
    /// Only the FBX pivot setting can be passed here, while AssimpNet's SetConfig takes any
    /// property config; ImportFile forwards no other import property.
    /// </summary>
    public void SetConfig(Configs.FBXPreservePivotsConfig config) => pivots = config.Value;
    public Scene ImportFile(string path, PostProcessSteps steps)
    {
      nint store = Native.aiCreatePropertyStore();
      Native.aiSetImportPropertyInteger(store, "IMPORT_FBX_PRESERVE_PIVOTS", pivots ? 1 : 0);
      nint p = Native.aiImportFileExWithProperties(path, (uint)steps, 0, store);
      Native.aiReleasePropertyStore(store);
      // A failed import throws InvalidDataException carrying Assimp's error text; AssimpNet throws
      // its own AssimpException instead.
      if (p == 0) throw new InvalidDataException($"{path}: {Marshal.PtrToStringUTF8(Native.aiGetErrorString())}");
      try { return new Scene(p); } finally { Native.aiReleaseImport(p); }
    }
  }

  public class Scene
  {
    public Node RootNode;
    public Mesh[] Meshes;
    public Material[] Materials;
    public EmbeddedTexture[] Textures;
    public Animation[] Animations;
    public int MeshCount => Meshes.Length;
    public int TextureCount => Textures.Length;
    public int AnimationCount => Animations.Length;
    internal Scene(nint p)
    {
      RootNode = new Node(Native.P(p, 8), null);
      Meshes = Native.All(p, 16, m => new Mesh(m));
      Materials = Native.All(p, 32, m => new Material(m));
      Animations = Native.All(p, 48, a => new Animation(a));
      Textures = Native.All(p, 64, t => new EmbeddedTexture(t));
    }
  }

  public class Node
  {
    public string Name;
    public Matrix4x4 Transform;
    public Node? Parent;
    public Node[] Children;
    internal Node(nint p, Node? parent)
    {
      Name = Native.S(p, 0);
      Transform = Native.At<Matrix4x4>(p, 1028);
      Parent = parent;
      Children = Native.All(p, 1104, c => new Node(c, this));
    }
  }

  public class Mesh
  {
    public string Name;
    public Vector3D[] Vertices, Normals;
    public Vector3D[][] TextureCoordinateChannels;
    public Color4D[][] VertexColorChannels;
    public Face[] Faces;
    public Bone[] Bones;
    public int MaterialIndex;
    public int VertexCount => Vertices.Length;
    public int FaceCount => Faces.Length;
    public int BoneCount => Bones.Length;
    public bool HasNormals => Normals.Length > 0;
    /// <summary>
    /// A channel outside 0 to 7 throws IndexOutOfRangeException in both of these checks, whereas
    /// AssimpNet returns false for any channel out of range.
    /// </summary>
    public bool HasTextureCoords(int channel) => TextureCoordinateChannels[channel].Length > 0;
    public bool HasVertexColors(int channel) => VertexColorChannels[channel].Length > 0;
    public int[] GetIndices() => [.. Faces.SelectMany(f => f.Indices)];
    internal Mesh(nint p)
    {
      int n = Native.I(p, 4);
      nint faces = Native.P(p, 208);
      Name = Native.S(p, 236);
      Vertices = Native.A<Vector3D>(Native.P(p, 16), n);
      Normals = Native.A<Vector3D>(Native.P(p, 24), n);
      VertexColorChannels = [.. Enumerable.Range(0, 8).Select(i => Native.A<Color4D>(Native.P(p, 48 + i * 8), n))];
      TextureCoordinateChannels = [.. Enumerable.Range(0, 8).Select(i => Native.A<Vector3D>(Native.P(p, 112 + i * 8), n))];
      Faces = [.. Enumerable.Range(0, Native.I(p, 8)).Select(i => new Face(Native.A<int>(Native.P(faces + i * 16, 8), Native.I(faces + i * 16, 0))))];
      Bones = Native.All(p, 216, b => new Bone(b));
      MaterialIndex = Native.I(p, 232);
    }
  }

  public class Face(int[] indices)
  {
    public int[] Indices = indices;
    public int IndexCount => Indices.Length;
  }

  public class Bone(nint p)
  {
    public string Name = Native.S(p, 0);
    public VertexWeight[] VertexWeights = Native.A<VertexWeight>(Native.P(p, 1048), Native.I(p, 1028));
    public Matrix4x4 OffsetMatrix = Native.At<Matrix4x4>(p, 1056);
  }

  public class Material
  {
    public TextureSlot TextureDiffuse;
    public bool HasTextureDiffuse => TextureDiffuse.FilePath != null;
    internal unsafe Material(nint p)
    {
      byte* s = stackalloc byte[1028];
      if (Native.aiGetMaterialString(p, "$tex.file", 1, 0, (nint)s) == 0) TextureDiffuse.FilePath = Native.S((nint)s, 0);
    }
  }

  /// <summary>
  /// Only the file path is kept; AssimpNet's TextureSlot also carries the texture type, index,
  /// mapping, UV index and other slot settings.
  /// </summary>
  public struct TextureSlot { public string FilePath; }

  public class EmbeddedTexture(nint p)
  {
    public string Filename = Native.S(p, 32);
    public bool IsCompressed = Native.I(p, 4) == 0;
    public byte[] CompressedData = Native.I(p, 4) == 0 ? Native.A<byte>(Native.P(p, 24), Native.I(p, 0)) : [];
    public string CompressedFormatHint = Marshal.PtrToStringUTF8(p + 8)!;
  }

  public class Animation(nint p)
  {
    public string Name = Native.S(p, 0);
    public double DurationInTicks = Native.At<double>(p, 1032);
    public double TicksPerSecond = Native.At<double>(p, 1040);
    public NodeAnimationChannel[] NodeAnimationChannels = Native.All(p, 1048, c => new NodeAnimationChannel(c));
    public int NodeAnimationChannelCount => NodeAnimationChannels.Length;
  }

  public class NodeAnimationChannel(nint p)
  {
    public string NodeName = Native.S(p, 0);
    public VectorKey[] PositionKeys = Native.A<VectorKey>(Native.P(p, 1032), Native.I(p, 1028));
    public QuaternionKey[] RotationKeys = Native.A<QuaternionKey>(Native.P(p, 1048), Native.I(p, 1040));
    public VectorKey[] ScalingKeys = Native.A<VectorKey>(Native.P(p, 1064), Native.I(p, 1056));
    public int PositionKeyCount => PositionKeys.Length;
    public int RotationKeyCount => RotationKeys.Length;
    public int ScalingKeyCount => ScalingKeys.Length;
  }

  // Laid out as Assimp's C structs, so that they are copied straight from native memory.
  public struct Vector3D { public float X, Y, Z; }
  public struct Color4D { public float R, G, B, A; }
  public struct Quaternion { public float W, X, Y, Z; }
  public struct Matrix4x4 { public float A1, A2, A3, A4, B1, B2, B3, B4, C1, C2, C3, C4, D1, D2, D3, D4; }
  public struct VertexWeight { public int VertexID; public float Weight; }
  public struct VectorKey { public double Time; public Vector3D Value; }
  public struct QuaternionKey { public double Time; public Quaternion Value; }

  static unsafe class Native
  {
    const string Lib = "libassimp.so.5";
    [DllImport(Lib)] public static extern nint aiCreatePropertyStore();
    [DllImport(Lib)] public static extern void aiSetImportPropertyInteger(nint store, string name, int value);
    [DllImport(Lib)] public static extern nint aiImportFileExWithProperties(string file, uint flags, nint io, nint store);
    [DllImport(Lib)] public static extern void aiReleasePropertyStore(nint store);
    [DllImport(Lib)] public static extern nint aiGetErrorString();
    [DllImport(Lib)] public static extern int aiGetMaterialString(nint material, string key, uint type, uint index, nint result);
    [DllImport(Lib)] public static extern void aiReleaseImport(nint scene);

    public static int I(nint p, int offset) => *(int*)(p + offset);
    public static nint P(nint p, int offset) => *(nint*)(p + offset);
    public static T At<T>(nint p, int offset) where T : unmanaged => *(T*)(p + offset);
    // aiString: a 32-bit length, then the bytes
    public static string S(nint p, int offset) => System.Text.Encoding.UTF8.GetString((byte*)(p + offset + 4), I(p, offset));
    public static T[] A<T>(nint p, int count) where T : unmanaged => p == 0 ? [] : new ReadOnlySpan<T>((void*)p, count).ToArray();
    // A count, then at the next 8 bytes an array of pointers to count structs
    public static R[] All<R>(nint p, int offset, Func<nint, R> make) =>
      [.. Enumerable.Range(0, I(p, offset)).Select(i => make(P(P(p, offset + 8), i * 8)))];
  }
}

namespace Assimp.Configs
{
  public class FBXPreservePivotsConfig(bool value) { public bool Value = value; }
}
