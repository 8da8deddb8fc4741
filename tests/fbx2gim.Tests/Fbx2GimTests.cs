/*
 * Runs the fbx2gim program end to end: each test loads its assembly, calls its entry point with
 * command-line arguments and captures what it prints. All tests write into one temporary
 * directory. Read parses a written binary file section by section. It checks the header, the float
 * 30 that follows each clip name, and that the stream ends exactly where parsing stops. The tests
 * cover the info printout, the written skeleton, colours, triangles, clip frames and texture,
 * colour lookup from a painted model or point set, a texture taken from disk, a skipped motion,
 * the usage message and OBJ export.
 */
using System.Text.RegularExpressions;
using Xunit;

// Each test runs the program's own Main with a user's arguments, on the small figure.gltf beside this file:
// a strip of 4 points, 2 triangles and height 2, skinned to Hips > Spine, red below and blue above,
// an embedded 1x1 PNG, and the clip "bend" (1 s, Spine turns 90 degrees about Z).
public class Fbx2GimTests
{
  /// <summary>
  /// Created once when the class is first used and shared by all tests. Figure is resolved against
  /// the working directory, so figure.gltf must sit there at run time.
  /// </summary>
  static readonly string Dir = Directory.CreateTempSubdirectory("fbx2gim").FullName;
  static readonly string Figure = Path.GetFullPath("figure.gltf");

  /// <summary>
  /// Console output is process-wide, so the captured text is whatever Main printed during the call.
  /// The cast to int requires Main to return int. The finally block puts back an auto-flushing
  /// writer on standard output so that later console writes still appear.
  /// </summary>
  static (int code, string output) Run(params string[] args)
  {
    var output = new StringWriter();
    Console.SetOut(output);
    try { return ((int)System.Reflection.Assembly.Load("fbx2gim").EntryPoint!.Invoke(null, [args])!, output.ToString()); }
    finally { Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); }
  }

  // The written GIM2 file: bones, colour per point, triangle count, clips with their frames, texture
  static (List<(string name, int parent)> bones, List<byte[]> colours, int triangles, List<(string name, float[][] frames)> clips, byte[] png) Read(string path)
  {
    using var r = new BinaryReader(File.OpenRead(path));
    Assert.Equal("GIM2", new string(r.ReadChars(4)));
    var bones = new List<(string, int)>();
    // Each bone record is a length-prefixed name and a parent index, then 105 bytes that are
    // skipped: 10 floats, 1 byte and 16 floats.
    for (int n = r.ReadInt32(); n > 0; n--) { bones.Add((r.ReadString(), r.ReadInt32())); r.ReadBytes(10 * 4 + 1 + 16 * 4); }
    var colours = new List<byte[]>();
    // Each point record is 56 bytes: 32 skipped, 4 colour bytes kept, then 20 skipped.
    for (int n = r.ReadInt32(); n > 0; n--) { r.ReadBytes(8 * 4); colours.Add(r.ReadBytes(4)); r.ReadBytes(4 + 4 * 4); }
    // The file stores an index count, so 6 indices give 2 triangles, and 24 bytes of indices are
    // then skipped.
    int triangles = r.ReadInt32() / 3;
    r.ReadBytes(triangles * 3 * 4);
    var clips = new List<(string, float[][])>();
    for (int n = r.ReadInt32(); n > 0; n--)
    {
      string name = r.ReadString();
      Assert.Equal(30f, r.ReadSingle());
      // Each frame holds 10 floats per bone, so with 2 bones and 31 frames a clip holds 620
      // floats.
      clips.Add((name, [.. Enumerable.Range(0, r.ReadInt32()).Select(_ => Enumerable.Range(0, bones.Count * 10).Select(_ => r.ReadSingle()).ToArray())]));
    }
    var png = r.ReadBytes(r.ReadInt32());
    // Fails if any bytes follow the texture, so a miscounted section shows up here.
    Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
    return (bones, colours, triangles, clips, png);
  }

  [Fact]
  public void InfoPrintsMeshesClipsAndNodeTree()
  {
    var (code, output) = Run("--info", Figure);
    Assert.Equal(0, code);
    Assert.Contains("meshes 1 anims 1", output);
    Assert.Contains(" mesh Body v4 f2 bones 2 colors True", output);
    Assert.Contains(" anim bend 1.00s ch 1: Spine", output);
    Assert.Contains("\n Hips\n  Spine\n", output.ReplaceLineEndings("\n"));
  }

  [Fact]
  public void ConversionWritesSkeletonMeshClipAndEmbeddedTexture()
  {
    string gim = Path.Combine(Dir, "figure.gim");
    Assert.Equal(0, Run(Figure, "-", gim, "bend=" + Figure).code);
    var (bones, colours, triangles, clips, png) = Read(gim);
    Assert.Equal([("Hips", -1), ("Spine", 0)], bones);
    Assert.Equal(4, colours.Count);
    Assert.Equal(2, triangles);
    Assert.Equal("bend", Assert.Single(clips).name);
    var frames = clips[0].frames;
    Assert.Equal(31, frames.Length);
    // Spine in the last frame: its rest translation (0, 1, 0), turned 90 degrees about Z
    float h = MathF.Sqrt(0.5f);
    // Slicing from 10 picks bone 1 (Spine) in the last frame. A 90 degree turn about Z has sine
    // and cosine of 45 degrees both equal to h, which is about 0.7071.
    Assert.Equal([0, 1, 0, 0, 0, h, h, 1, 1, 1], frames[^1][10..], (a, b) => MathF.Abs(a - b) < 1e-4f);
    // With a texture and "-", every point is white
    Assert.All(colours, c => Assert.Equal([255, 255, 255, 255], c));
    // The expected bytes are the base64 payload cut out of the data URI in figure.gltf, so the
    // embedded texture must be copied unchanged.
    Assert.Equal(Convert.FromBase64String(Regex.Match(File.ReadAllText(Figure), "png;base64,([^\"]+)").Groups[1].Value), png);
  }

  [Fact]
  public void ColoursComeFromTheNearestPointOfThePaintedModelOrPointSet()
  {
    string gim = Path.Combine(Dir, "painted.gim");
    // When the figure is its own painted model, each point finds itself: the two lower points take
    // red and the two upper points take blue.
    Run(Figure, Figure, gim, "bend=" + Figure);
    Assert.Equal([[255, 0, 0, 255], [255, 0, 0, 255], [0, 0, 255, 255], [0, 0, 255, 255]], Read(gim).colours);
    // A point set three times as large and elsewhere: both are scaled to height 1 before the search
    string pcol = Path.Combine(Dir, "points.pcol");
    // The layout is a point count, then x, y, z as floats and RGBA bytes for each point. The
    // points span 3 by 6 at z 7, and the red values 1 to 4 mark which point each vertex matched.
    using (var w = new BinaryWriter(File.Create(pcol)))
    {
      w.Write(4);
      foreach (var (x, y, c) in new[] { (10, 5, 1), (13, 5, 2), (10, 11, 3), (13, 11, 4) })
      {
        w.Write((float)x); w.Write((float)y); w.Write(7f);
        w.Write(new byte[] { (byte)c, 0, 0, 255 });
      }
    }
    Run(Figure, pcol, gim, "bend=" + Figure);
    Assert.Equal([1, 2, 3, 4], Read(gim).colours.Select(c => (int)c[0]));
  }

  [Fact]
  public void TextureFromFileWhenNoneIsEmbedded()
  {
    string figure = Path.Combine(Dir, "linked.gltf"), gim = Path.Combine(Dir, "linked.gim"), tex = Path.Combine(Dir, "skin.png");
    // The data URI is swapped for a relative file name, so the model now links skin.png beside it
    // instead of embedding the image.
    File.WriteAllText(figure, Regex.Replace(File.ReadAllText(Figure), "data:image/png;base64,[^\"]+", "skin.png"));
    // These are three arbitrary bytes rather than a real PNG; only a byte-for-byte copy is
    // checked.
    File.WriteAllBytes(tex, [1, 2, 3]);
    Run(figure, "-", gim, "bend=" + Figure);
    var (_, colours, _, _, png) = Read(gim);
    // Without --tex, the linked file is not read: the texture section is empty and the points get
    // grey 180.
    Assert.Empty(png);
    Assert.Equal([180, 180, 180, 255], colours[0]);
    Assert.Contains("Textur aus Datei", Run(figure, "-", gim, "bend=" + Figure, "--tex=" + tex).output);
    (_, colours, _, _, png) = Read(gim);
    Assert.Equal([1, 2, 3], png);
    Assert.Equal([255, 255, 255, 255], colours[0]);
  }

  [Fact]
  public void MotionWithoutClipIsSkipped()
  {
    string still = Path.Combine(Dir, "still.obj"), gim = Path.Combine(Dir, "still.gim");
    File.WriteAllText(still, "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
    // The still OBJ has one triangle and no animation. It is only reported, the exit code stays 0
    // and the later clip is still written.
    var (code, output) = Run(Figure, "-", gim, "still=" + still, "bend=" + Figure);
    Assert.Equal(0, code);
    Assert.Contains("still: keine Bewegung", output);
    Assert.Equal("bend", Assert.Single(Read(gim).clips).name);
  }

  [Fact]
  public void FewerThanFourArgumentsPrintUsage()
  {
    var (code, output) = Run(Figure, "-", Path.Combine(Dir, "none.gim"));
    Assert.Equal(1, code);
    Assert.StartsWith("fbx2gim <figur.fbx>", output);
  }

  [Fact]
  public void ObjWritesMeshAndMaterial()
  {
    string obj = Path.Combine(Dir, "figure.obj");
    // The material file takes the OBJ's base name, its material is named after the texture's file
    // name, and map_Kd keeps only that name without the folder.
    Assert.Equal(0, Run("--obj", Figure, obj, "textures/skin.png").code);
    var lines = File.ReadAllLines(obj);
    Assert.Equal("mtllib figure.mtl", lines[0]);
    Assert.Equal(4, lines.Count(l => l.StartsWith("v ")));
    Assert.Equal(4, lines.Count(l => l.StartsWith("vt ")));
    // The indices are 1-based, and each vertex uses the same number for its position and its
    // texture coordinate.
    Assert.Equal(["f 1/1 2/2 4/4", "f 1/1 4/4 3/3"], lines.Where(l => l.StartsWith("f ")));
    Assert.Equal(["newmtl skin", "Kd 1 1 1", "map_Kd skin.png"], File.ReadAllLines(Path.Combine(Dir, "figure.mtl")));
  }
}
