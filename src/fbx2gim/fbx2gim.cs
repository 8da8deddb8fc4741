/// <summary>
/// Converts a rigged model and one or more motion files into a single binary file that holds bones,
/// skinned vertices, triangles, resampled clips and an optional embedded image. Two flag forms
/// instead write a mesh as OBJ or print a scene summary. Main loads the model through Load, keeps
/// its largest mesh and the branch of nodes holding its bones, then builds weights, normals,
/// texture coordinates and colours; the colours come from Colours, which matches points of a
/// painted model by normalized position. Each motion is sampled at FPS through Sample and Find,
/// with Trs and Mat converting between matrices and ten-float poses. Every array follows the bone
/// order fixed in the nodes list, so bone records, vertex bone indices and frame rows must agree on
/// it.
/// </summary>
static class Fbx2Gim
{
  /// <summary>
  /// Rate at which every clip is resampled; it is also written into each clip record.
  /// </summary>
  const float FPS = 30f;
  /// <summary>
  /// Shared importer for the model, the painted model and the motions. pivots is set only for
  /// motions, where preserved FBX pivots can add nodes that the bone chains in Main fold back into
  /// one transform.
  /// </summary>
  static Assimp.Scene Load(string path, bool pivots = false)
  {
    var ctx = new Assimp.AssimpContext();
    ctx.SetConfig(new Assimp.Configs.FBXPreservePivotsConfig(pivots));
    return ctx.ImportFile(path,
      Assimp.PostProcessSteps.Triangulate | Assimp.PostProcessSteps.LimitBoneWeights
      | Assimp.PostProcessSteps.JoinIdenticalVertices | Assimp.PostProcessSteps.FlipUVs);
  }

  /// <summary>
  /// Transposes the matrix. Assimp keeps translation in A4, B4 and C4 for column vectors, while
  /// System.Numerics uses row vectors with translation in M41 to M43. Products of the results
  /// therefore run child first and parent last.
  /// </summary>
  static System.Numerics.Matrix4x4 ToN(Assimp.Matrix4x4 a) => new(
    a.A1, a.B1, a.C1, a.D1,
    a.A2, a.B2, a.C2, a.D2,
    a.A3, a.B3, a.C3, a.D3,
    a.A4, a.B4, a.C4, a.D4);

  /// <summary>
  /// Forms: --info file; --obj input output [texture]; otherwise model, painted model or "-",
  /// output, then name=motion pairs. An optional --tex=path may appear anywhere and is removed
  /// before the positions are counted.
  /// </summary>
  static int Main(string[] args)
  {
    if (args.Length >= 2 && args[0] == "--info") { Info(Load(args[1])); return 0; }
    if (args.Length >= 3 && args[0] == "--obj") return ToObj(args[1], args[2], args.Length > 3 ? args[3] : null);
    // The [6..] slice drops the six characters of "--tex=", leaving the path.
    string? tex = args.FirstOrDefault(x => x.StartsWith("--tex="))?[6..];
    args = [.. args.Where(x => !x.StartsWith("--tex="))];
    // Four positions are the minimum, so at least one clip pair is required.
    if (args.Length < 4)
    {
      Console.WriteLine("fbx2gim <figur.fbx> <bemalt.glb|-> <ausgabe.gim> name=bewegung.fbx ...");
      return 1;
    }

    Assimp.Scene skin = Load(args[0]);
    // Genommen wird das Teil mit den meisten Punkten.
    Assimp.Mesh mesh = skin.Meshes.OrderByDescending(m => m.VertexCount).First();
    var boneNames = new HashSet<string>(mesh.Bones.Select(b => b.Name));
    var nodes = new List<Assimp.Node>();
    // Nur der Ast, in dem die Knochen stecken.
    bool contains(Assimp.Node n) => boneNames.Contains(n.Name) || n.Children.Any(contains);
    // Pre-order walk adds a node before its children, so a parent always gets a lower index than
    // its children; the scene root is left out.
    void Walk(Assimp.Node n) { if (n != skin.RootNode && contains(n)) nodes.Add(n); foreach (var c in n.Children) Walk(c); }
    Walk(skin.RootNode);
    // Node names must be unique here, since ToDictionary throws on a duplicate.
    var index = nodes.Select((n, i) => (n.Name, i)).ToDictionary(p => p.Name, p => p.i);
    // A node whose parent is the scene root gets -1 and is treated as a root bone later.
    int[] parents = [.. nodes.Select(n => n.Parent != null && index.TryGetValue(n.Parent.Name, out var p) ? p : -1)];
    // Ruhestellung je Knochen: TRS in Eltern-Raum ({Tx,Ty,Tz,Qx,Qy,Qz,Qw,Sx,Sy,Sz}).
    float[][] rest = [.. nodes.Select(n => Trs(ToN(n.Transform)))];
    // Only nodes that are bones of the mesh get an offset; other kept ancestors stay null and are
    // written with flag 0 and an identity matrix.
    var offsets = new System.Numerics.Matrix4x4?[nodes.Count];
    foreach (var b in mesh.Bones)
      offsets[index[b.Name]] = ToN(b.OffsetMatrix);

    int N = mesh.VertexCount;
    System.Numerics.Vector3[] pos = [.. mesh.Vertices.Select(v => new System.Numerics.Vector3(v.X, v.Y, v.Z))];
    var bones = new byte[N * 4];
    var weights = new float[N * 4];
    {
      var influences = new List<(int bone, float w)>[N];
      for (int i = 0; i < N; i++) influences[i] = [];
      foreach (var b in mesh.Bones)
        foreach (var wgt in b.VertexWeights)
          influences[wgt.VertexID].Add((index[b.Name], wgt.Weight));
      for (int i = 0; i < N; i++)
      {
        // Keeps the four heaviest influences and rescales them to sum to one. Weights 0.5 and 0.3
        // sum to 0.8 and become 0.625 and 0.375. Unused slots stay at bone 0 with weight 0.
        var top = influences[i].OrderByDescending(x => x.w).Take(4).ToList();
        float sum = top.Sum(x => x.w);
        for (int j = 0; j < top.Count; j++)
        {
          bones[i * 4 + j] = (byte)top[j].bone;
          weights[i * 4 + j] = sum > 0 ? top[j].w / sum : 0;
        }
        // A vertex with no influence is bound fully to bone 0.
        if (top.Count == 0) { bones[i * 4] = 0; weights[i * 4] = 1; }
      }
    }

    int[] tri = [.. mesh.GetIndices()];
    var normalAt = new System.Numerics.Vector3[N];
    // The cross product's length is twice the triangle area, so summing it at each corner gives
    // area-weighted vertex normals.
    for (int i = 0; i < tri.Length; i += 3)
    {
      var p0 = pos[tri[i]]; var p1 = pos[tri[i + 1]]; var p2 = pos[tri[i + 2]];
      var face = System.Numerics.Vector3.Cross(p1 - p0, p2 - p0);
      normalAt[tri[i]] += face; normalAt[tri[i + 1]] += face; normalAt[tri[i + 2]] += face;
    }
    for (int i = 0; i < N; i++)
      normalAt[i] = normalAt[i].LengthSquared() > 0 ? System.Numerics.Vector3.Normalize(normalAt[i]) : System.Numerics.Vector3.UnitY;
    // Any non-zero imported normal replaces the computed one.
    if (mesh.HasNormals)
      for (int i = 0; i < N; i++)
      {
        var n = mesh.Normals[i];
        var v = new System.Numerics.Vector3(n.X, n.Y, n.Z);
        if (v.LengthSquared() > 0) normalAt[i] = System.Numerics.Vector3.Normalize(v);
      }
    System.Numerics.Vector2[] uv = new System.Numerics.Vector2[N];
    if (mesh.HasTextureCoords(0))
      for (int i = 0; i < N; i++)
      {
        var t = mesh.TextureCoordinateChannels[0][i];
        uv[i] = new System.Numerics.Vector2(t.X, t.Y);
      }
    byte[] png = [];
    if (mesh.HasTextureCoords(0) && skin.TextureCount > 0)
    {
      var mat = skin.Materials[mesh.MaterialIndex];
      string want = mat.HasTextureDiffuse ? mat.TextureDiffuse.FilePath : "";
      // A path such as "*2" selects embedded slot 2. Otherwise the texture with the same file name
      // is used, and failing that the first embedded one.
      var embedded = want.StartsWith('*') && int.TryParse(want[1..], out int slot) && slot < skin.TextureCount
        ? skin.Textures[slot] : skin.Textures.FirstOrDefault(t => t.Filename == want) ?? skin.Textures[0];
      // Only compressed image data is kept. An uncompressed texture leaves png empty, so the --tex
      // file below can still fill it.
      if (embedded.IsCompressed) png = embedded.CompressedData;
      Console.WriteLine($"  Textur: {embedded.Filename} ({png.Length / 1024} KB, {embedded.CompressedFormatHint})");
    }
    if (png.Length == 0 && tex != null && File.Exists(tex) && mesh.HasTextureCoords(0))
    {
      png = File.ReadAllBytes(tex);
      Console.WriteLine($"  Textur aus Datei: {tex} ({png.Length / 1024} KB)");
    }
    // Used only when the painted argument is "-": white when an image exists, gray without one.
    byte tone = png.Length > 0 ? (byte)255 : (byte)180;
    // Farbe aus dem bemalten Modell. "-" heißt nur grau ohne Bild, sonst einfarbig weiß
    byte[][] col = args[1] == "-" ? [.. Enumerable.Repeat(new byte[] { tone, tone, tone, 255 }, N)] : Colours(pos, args[1]);

    var clips = new List<(string name, float[][] frames)>();
    foreach (var pair in args.Skip(3))
    {
      // The text before the first '=' is the clip name and the rest is the motion path.
      int eq = pair.IndexOf('=');
      string clipName = pair[..eq];
      string path = pair[(eq + 1)..];
      Assimp.Scene mot = Load(path, true);
      if (mot.AnimationCount == 0) { Console.WriteLine($"  {clipName}: keine Bewegung in {path}"); continue; }
      var anim = mot.Animations[0];
      // .fbx-Zeit in Ticks; .glb/.gltf in Millisekunden
      double tps = anim.TicksPerSecond > 0 ? anim.TicksPerSecond : 30;
      if (path.EndsWith(".glb", StringComparison.OrdinalIgnoreCase) ||
          path.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase)) tps = 1000;
      // Counts both ends: 60 ticks at 30 per second is 2 s, which gives 60 frames at FPS plus one,
      // so 61.
      int frames = Math.Max(1, (int)Math.Round(anim.DurationInTicks / tps * FPS) + 1);
      // Channels are matched by node name, so motion node names must equal the model's bone names.
      var channels = anim.NodeAnimationChannels.ToDictionary(c => c.NodeName);
      var byName = new Dictionary<string, Assimp.Node>();
      void Index(Assimp.Node n) { byName[n.Name] = n; foreach (var c in n.Children) Index(c); }
      Index(mot.RootNode);
      // Je Knochen der Weg in der Bewegung bis hinauf zum Eltern-Knochen des Modells
      List<Assimp.Node>?[] chains = new List<Assimp.Node>?[nodes.Count];
      int found = 0;
      // For each model bone found in the motion, collects nodes from the bone upward, stopping at
      // the node named like the model's parent bone or at the motion root. Any nodes the motion
      // has in between become part of the chain.
      for (int j = 0; j < nodes.Count; j++)
        if (byName.TryGetValue(nodes[j].Name, out var motionNode))
        {
          string? shared = parents[j] >= 0 ? nodes[parents[j]].Name : null;
          var chain = new List<Assimp.Node>();
          for (var n = motionNode; n != null && n.Name != shared && n != mot.RootNode; n = n.Parent) chain.Add(n);
          chains[j] = chain;
          found++;
        }
      // Holds the motion's bind pose per chain; it is used only to measure how far a root bone
      // moves.
      var motionRest = new float[nodes.Count][];
      for (int j = 0; j < nodes.Count; j++)
        if (chains[j] != null)
        {
          var chained = System.Numerics.Matrix4x4.Identity;
          // The chain starts at the bone itself, so multiplying in list order composes child first
          // and parent last.
          foreach (var n in chains[j]!) chained *= ToN(n.Transform);
          motionRest[j] = Trs(chained);
        }
      float[][] fr = new float[frames][];
      for (int f = 0; f < frames; f++)
      {
        // Frame time in the motion's own units: frame 15 at 1000 ticks per second samples time
        // 500.
        double tm = f / FPS * tps;
        var cur = fr[f] = new float[nodes.Count * 10];
        for (int j = 0; j < nodes.Count; j++)
        {
          var o = rest[j];
          if (chains[j] != null)
          {
            // Drehung aus der Bewegung; die Wurzel nimmt auch die Verschiebung,
            // auf die Höhe des Modells umgerechnet
            var chained = System.Numerics.Matrix4x4.Identity;
            foreach (var n in chains[j]!)
              chained *= channels.TryGetValue(n.Name, out var ch)
                ? Mat(Sample(ch, tm, Trs(ToN(n.Transform)))) : ToN(n.Transform);
            var now = Trs(chained);
            // Starts from the model's rest pose and replaces only the rotation, indices 3 to 6, so
            // bone lengths and scale stay the model's.
            o = (float[])rest[j].Clone();
            o[3] = now[3]; o[4] = now[4]; o[5] = now[5]; o[6] = now[6];
            if (parents[j] < 0)
            {
              var was = motionRest[j];
              // Converts motion heights to model heights through the rest Y translations. A model
              // root at Y 100 and a motion root at Y 1 give 100, so a motion shift of 0.05 becomes
              // 5. A near-zero motion Y leaves the scale at 1.
              float scale = MathF.Abs(was[1]) > 1e-6f ? rest[j][1] / was[1] : 1f;
              for (int a = 0; a < 3; a++) o[a] = rest[j][a] + (now[a] - was[a]) * scale;
            }
          }
          // Each frame row holds ten floats per bone in list order.
          Array.Copy(o, 0, cur, j * 10, 10);
        }
      }
      Console.WriteLine($"  {clipName}: {frames} Bilder ({frames / FPS:0.00} s), {channels.Count} Spuren, {found}/{nodes.Count} Knochen gefunden");
      clips.Add((clipName, fr));
    }

    using (var w = new System.IO.BinaryWriter(File.Create(args[2]), System.Text.Encoding.UTF8))
    {
      // Layout: magic and bone count; per bone: name, parent, ten rest floats, offset flag and
      // sixteen floats. Per vertex: position, normal, uv, four colour bytes, four bone bytes and
      // four weights. Then come the indices, the clips, and the image length with its bytes.
      // BinaryWriter prefixes strings with their length.
      w.Write(System.Text.Encoding.ASCII.GetBytes("GIM2"));
      w.Write(nodes.Count);
      for (int j = 0; j < nodes.Count; j++)
      {
        w.Write(nodes[j].Name);
        w.Write(parents[j]);
        foreach (float f in rest[j]) w.Write(f);
        w.Write((byte)(offsets[j] != null ? 1 : 0));
        var m = offsets[j] ?? System.Numerics.Matrix4x4.Identity;
        // Matrix elements are written row by row in System.Numerics order.
        foreach (float f in new float[]
          { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 })
          w.Write(f);
      }
      w.Write(N);
      for (int i = 0; i < N; i++)
      {
        w.Write(pos[i].X); w.Write(pos[i].Y); w.Write(pos[i].Z);
        w.Write(normalAt[i].X); w.Write(normalAt[i].Y); w.Write(normalAt[i].Z);
        w.Write(uv[i].X); w.Write(uv[i].Y);
        w.Write(col[i]);
        w.Write(bones, i * 4, 4);
        for (int k = 0; k < 4; k++) w.Write(weights[i * 4 + k]);
      }
      w.Write(tri.Length);
      foreach (int t in tri) w.Write(t);
      w.Write(clips.Count);
      foreach (var (name, fr) in clips)
      {
        w.Write(name);
        w.Write(FPS);
        w.Write(fr.Length);
        foreach (var row in fr) foreach (float f in row) w.Write(f);
      }
      w.Write(png.Length);
      w.Write(png);
    }
    var lo = pos.Aggregate(System.Numerics.Vector3.Min);
    var hi = pos.Aggregate(System.Numerics.Vector3.Max);
    Console.WriteLine($"{args[2]}: {nodes.Count} Knochen, {N} Punkte, {tri.Length / 3} Dreiecke, {clips.Count} Clips, " +
      $"Größe {lo} … {hi}, {new FileInfo(args[2]).Length / 1024} KB");
    return 0;
  }

  /// <summary>
  /// Rebuilds a ten-float pose as scale, then rotation, then translation in row-vector order,
  /// reversing Trs.
  /// </summary>
  static System.Numerics.Matrix4x4 Mat(float[] t) =>
    System.Numerics.Matrix4x4.CreateScale(t[7], t[8], t[9]) *
    System.Numerics.Matrix4x4.CreateFromQuaternion(new(t[3], t[4], t[5], t[6])) *
    System.Numerics.Matrix4x4.CreateTranslation(t[0], t[1], t[2]);

  static float[] Trs(System.Numerics.Matrix4x4 m)
  {
    // Pose layout matches the rest comment in Main: translation, quaternion, scale.
    System.Numerics.Matrix4x4.Decompose(m, out var s, out var r, out var t);
    return [t.X, t.Y, t.Z, r.X, r.Y, r.Z, r.W, s.X, s.Y, s.Z];
  }

  static float[] Sample(Assimp.NodeAnimationChannel ch, double t, float[] fallback)
  {
    // Starts from the fallback pose, so a key type with no keys keeps the node's own value. Each
    // key type present is interpolated on its own at time t.
    float[] v = (float[])fallback.Clone();
    if (ch.PositionKeyCount > 0)
    {
      var (a, b, k) = Find(ch.PositionKeys.Select(x => x.Time).ToList(), t);
      var p = System.Numerics.Vector3.Lerp(V(ch.PositionKeys[a].Value), V(ch.PositionKeys[b].Value), k);
      (v[0], v[1], v[2]) = (p.X, p.Y, p.Z);
    }
    if (ch.RotationKeyCount > 0)
    {
      var (a, b, k) = Find(ch.RotationKeys.Select(x => x.Time).ToList(), t);
      // The slerp result is normalized again so the rotation stays unit length.
      var q = System.Numerics.Quaternion.Normalize(System.Numerics.Quaternion.Slerp(Q(ch.RotationKeys[a].Value), Q(ch.RotationKeys[b].Value), k));
      (v[3], v[4], v[5], v[6]) = (q.X, q.Y, q.Z, q.W);
    }
    if (ch.ScalingKeyCount > 0)
    {
      var (a, b, k) = Find(ch.ScalingKeys.Select(x => x.Time).ToList(), t);
      var s = System.Numerics.Vector3.Lerp(V(ch.ScalingKeys[a].Value), V(ch.ScalingKeys[b].Value), k);
      (v[7], v[8], v[9]) = (s.X, s.Y, s.Z);
    }
    return v;
  }

  static (int a, int b, float k) Find(List<double> times, double t)
  {
    // Returns the keys on either side of t and the blend between them: times 0, 10, 20 with t 15
    // give (1, 2, 0.5). A time before the first key or after the last clamps to that key. The 1e-9
    // floor keeps equal neighbouring times from dividing by zero.
    if (times.Count == 1 || t <= times[0]) return (0, 0, 0);
    for (int i = 1; i < times.Count; i++)
      if (times[i] >= t) return (i - 1, i, (float)((t - times[i - 1]) / Math.Max(1e-9, times[i] - times[i - 1])));
    return (times.Count - 1, times.Count - 1, 0);
  }

  static System.Numerics.Vector3 V(Assimp.Vector3D v) => new(v.X, v.Y, v.Z);
  static System.Numerics.Quaternion Q(Assimp.Quaternion q) => new(q.X, q.Y, q.Z, q.W);

  // Farbe je Punkt vom nächsten Punkt des bemalten Modells
  static byte[][] Colours(System.Numerics.Vector3[] pos, string painted)
  {
    byte[][] cols;
    System.Numerics.Vector3[] verts;
    // A .pcol file holds an int32 count, then three floats and four colour bytes per point.
    if (painted.EndsWith(".pcol", StringComparison.OrdinalIgnoreCase))
    {
      // Punktsatz mit Farbe je Punkt
      using var r = new System.IO.BinaryReader(File.OpenRead(painted));
      int n = r.ReadInt32();
      verts = new System.Numerics.Vector3[n];
      cols = new byte[n][];
      for (int i = 0; i < n; i++)
      {
        verts[i] = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        cols[i] = r.ReadBytes(4);
      }
    }
    else
    {
      // Any other file is imported, and the largest mesh's first colour channel becomes bytes with
      // alpha 255.
      var paintedMesh = Load(painted).Meshes.OrderByDescending(x => x.VertexCount).First();
      verts = [.. paintedMesh.Vertices.Select(v => new System.Numerics.Vector3(v.X, v.Y, v.Z))];
      cols = [.. paintedMesh.VertexColorChannels[0].Select(c => new byte[] { B(c.R), B(c.G), B(c.B), 255 })];
    }
    // Both point sets get the same rescaling, so figures of different size and placement line up.
    var a = Normalize(pos);
    var b = Normalize(verts);
    // Gitter statt Abtasten: gesucht wird in wachsenden Würfeln bis zum ersten Treffer
    var grid = new Dictionary<(int, int, int), List<int>>();
    for (int i = 0; i < b.Length; i++)
    {
      // Cells are 0.03 wide after normalizing, and the floor places -0.01 in cell -1 rather than
      // 0.
      var key = Cell(b[i]);
      if (!grid.TryGetValue(key, out var at)) grid[key] = at = [];
      at.Add(i);
    }
    byte[][] result = new byte[pos.Length][];
    double far = 0;
    // Each index is written by one iteration only, so result needs no lock; only the shared
    // maximum distance does.
    Parallel.For(0, a.Length, i =>
    {
      var (cx, cy, cz) = Cell(a[i]);
      int best = -1;
      float bd = float.MaxValue;
      // The cube grows from 3 to 17 cells wide and stops at the first size containing any point,
      // taking the nearest point inside it. With nothing within eight cells, 0.24 of the height,
      // the vertex gets mid-gray.
      for (int d = 1; d <= 8 && best < 0; d++)
        for (int dx = -d; dx <= d; dx++)
          for (int dy = -d; dy <= d; dy++)
            for (int dz = -d; dz <= d; dz++)
              if (grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var list))
                foreach (int j in list)
                {
                  float dd = System.Numerics.Vector3.DistanceSquared(a[i], b[j]);
                  if (dd < bd) { bd = dd; best = j; }
                }
      result[i] = best >= 0 ? cols[best] : [128, 128, 128, 255];
      if (best >= 0) lock (result) far = Math.Max(far, Math.Sqrt(bd));
    });
    Console.WriteLine($"  Farbe aus {painted}: {verts.Length} Punkte, größter Abstand {far:0.000} (Höhe = 1)");
    return result;
  }

  static byte B(float f) => (byte)Math.Clamp((int)MathF.Round(f * 255), 0, 255);

  // Höhe = 1, mittig, Füße auf 0, beide Figuren in derselben Lage
  static System.Numerics.Vector3[] Normalize(System.Numerics.Vector3[] p)
  {
    // Height becomes 1 with the feet at Y 0 and X and Z centred. Bounds (-1,0,-2) to (1,2,2) give
    // centre (0,0,0) and factor 2, so point (1,2,0) becomes (0.5,1,0).
    var lo = p.Aggregate(System.Numerics.Vector3.Min);
    var hi = p.Aggregate(System.Numerics.Vector3.Max);
    float f = hi.Y - lo.Y;
    var c = new System.Numerics.Vector3((lo.X + hi.X) / 2, lo.Y, (lo.Z + hi.Z) / 2);
    return [.. p.Select(v => (v - c) / f)];
  }

  // Gitterzelle von 0,03 (Höhe = 1)
  internal static (int, int, int) Cell(System.Numerics.Vector3 p) =>
    ((int)MathF.Floor(p.X / 0.03f), (int)MathF.Floor(p.Y / 0.03f), (int)MathF.Floor(p.Z / 0.03f));

  // Netzdatei für die Sichtprüfung
  static int ToObj(string input, string output, string? texture)
  {
    // Imports without FlipUVs, so coordinates are written as stored.
    var scene = new Assimp.AssimpContext().ImportFile(input,
      Assimp.PostProcessSteps.Triangulate | Assimp.PostProcessSteps.JoinIdenticalVertices);
    var inv = System.Globalization.CultureInfo.InvariantCulture;
    string mtl = Path.GetFileNameWithoutExtension(output);
    using (var w = new StreamWriter(output))
    {
      w.WriteLine($"mtllib {mtl}.mtl");
      // OBJ indices start at 1 and continue across meshes, so each mesh's faces are shifted by the
      // vertices written before it.
      int baseIndex = 1;
      foreach (var mesh in scene.Meshes)
      {
        foreach (var v in mesh.Vertices) w.WriteLine(string.Format(inv, "v {0} {1} {2}", v.X, v.Y, v.Z));
        bool uv = mesh.HasTextureCoords(0);
        // One coordinate is written per vertex, so a face reuses the vertex number as its
        // coordinate number.
        if (uv) foreach (var t in mesh.TextureCoordinateChannels[0]) w.WriteLine(string.Format(inv, "vt {0} {1}", t.X, t.Y));
        w.WriteLine("usemtl skin");
        foreach (var f in mesh.Faces)
        {
          // Faces other than triangles are skipped.
          if (f.IndexCount != 3) continue;
          var ix = f.Indices;
          w.WriteLine(uv
            ? $"f {ix[0] + baseIndex}/{ix[0] + baseIndex} {ix[1] + baseIndex}/{ix[1] + baseIndex} {ix[2] + baseIndex}/{ix[2] + baseIndex}"
            : $"f {ix[0] + baseIndex} {ix[1] + baseIndex} {ix[2] + baseIndex}");
        }
        baseIndex += mesh.VertexCount;
      }
    }
    // The material file sits beside the output under the same base name that the mtllib line
    // names. map_Kd holds only the texture's file name.
    using (var w = new StreamWriter(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!, mtl + ".mtl")))
    {
      w.WriteLine("newmtl skin");
      w.WriteLine("Kd 1 1 1");
      if (texture != null) w.WriteLine($"map_Kd {Path.GetFileName(texture)}");
    }
    Console.WriteLine($"{output}: {scene.Meshes.Sum(m => m.VertexCount)} Punkte, {scene.Meshes.Sum(m => m.FaceCount)} Dreiecke");
    return 0;
  }

  /// <summary>
  /// Prints mesh and animation counts, sizes per mesh, and each animation's length in seconds with
  /// key counts for up to six channels. It then prints the node tree, indented one space per level.
  /// </summary>
  static void Info(Assimp.Scene s)
  {
    void P(Assimp.Node n, int d)
    {
      Console.WriteLine(new string(' ', d) + n.Name);
      foreach (var c in n.Children) P(c, d + 1);
    }
    Console.WriteLine($"meshes {s.MeshCount} anims {s.AnimationCount}");
    foreach (var m in s.Meshes) Console.WriteLine($" mesh {m.Name} v{m.VertexCount} f{m.FaceCount} bones {m.BoneCount} colors {m.HasVertexColors(0)}");
    foreach (var a in s.Animations) Console.WriteLine($" anim {a.Name} {a.DurationInTicks / a.TicksPerSecond:0.00}s ch {a.NodeAnimationChannelCount}: " + string.Join(", " , a.NodeAnimationChannels.Take(6).Select(c => $"{c.NodeName} p{c.PositionKeyCount} r{c.RotationKeyCount}")));
    P(s.RootNode, 0);
  }

}
