using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleMex.Scripting.Creator
{
  /// <summary>
  /// Reads the 3D model and poses files a player supplies, in the game's own JSON formats (nq-model, nq-poses), and converts a Wavefront OBJ (with its MTL's colours) into an nq-model.
  ///
  /// <para>An OBJ's groups are sorted into a head, a left hand and a right hand by their names (a hand that names no side goes by which side of x it sits on). The converted model is scaled so that
  /// its largest dimension (the head's, where there is one) is two, and centred at the head's height.</para>
  /// </summary>
  public static class ModelImport
  {
    /// <summary>The longest OBJ file read, in characters (16 M).</summary>
    public const int MaxObjChars = 16 * 1024 * 1024;

    /// <summary>The longest JSON file read (a model, a poses file), in characters (8 M).</summary>
    public const int MaxJsonChars = 8 * 1024 * 1024;

    /// <summary>The colour a submesh is given when the MTL gives none (light grey).</summary>
    public const string Grey = "c0c0c0";

    /// <summary>The height of the head's centre in a converted model.</summary>
    public const double HeadCentreY = 1.25;

    /// <summary>The width of an imported head.</summary>
    public const double HeadWidth = 2.0;

    /// <summary>Two faces are smoothed together at a vertex when their normals are less than 60° apart (cos 60° = 0.5).</summary>
    private const double CreaseCos = 0.5;

    // The most a stored model may take, and how deep its JSON may nest.
    private static int MaxModelBytes { get { return PackageLimits.Protocol.MaxModelBytes; } }
    private static int MaxJsonDepth { get { return PackageLimits.Protocol.MaxJsonDepth; } }

    /// <summary>
    /// Checks an nq-model (its JSON text) the game would read, and hands back its tree — null, with <paramref name="problem"/> said, when it isn't one this game reads, or is too big.
    /// </summary>
    public static JObject FromModelJson(string json, out string problem)
    {
      problem = null;
      if (!ReadableText(json, MaxJsonChars, "3D model", out problem)) return null;
      string why;
      var model = ModelFiles.Read("fighters", json, MaxJsonDepth, out why);
      if (model == null) { problem = "It isn't a 3D model this game reads (an nq-model .json, made with blender_export_nq_model.py): " + why; return null; }
      var bytes = StoredBytes(model);
      if (bytes > MaxModelBytes) { problem = TooBig(bytes, CountTriangles(model)); return null; }
      return model;
    }

    /// <summary>
    /// Checks a poses file the game would read (its JSON text), and hands back its tree — null, with <paramref name="problem"/> said, when it isn't one this game reads, or is too big.
    /// </summary>
    public static JObject PosesFromJson(string json, out string problem)
    {
      problem = null;
      if (!ReadableText(json, MaxJsonChars, "poses", out problem)) return null;
      string why;
      var file = ModelFiles.Read("poses", json, MaxJsonDepth, out why);
      if (file == null) { problem = "It isn't a poses file this game reads (an nq-poses .json): " + why; return null; }
      var bytes = Encoding.UTF8.GetByteCount(StableJson.Write(file));
      if (bytes > MaxModelBytes) { problem = "The poses would be " + Kb(bytes) + ", over the " + Kb(MaxModelBytes) + " a 3D view file may be."; return null; }
      return file;
    }

    /// <summary>The bytes the archive member will take as UTF-8 JSON text (what the game reads, with its newline).</summary>
    public static int StoredBytes(JObject model) => Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(model, Newtonsoft.Json.Formatting.None)) + 1;

    /// <summary>Which part of the imported model a part's name puts it on, or null for a name that says nothing: "HandL", "HandR", "Hand" (no side), "Head".</summary>
    public static string PartFor(string name)
    {
      if (string.IsNullOrWhiteSpace(name)) return null;
      var words = Words(name);
      bool hand = false, left = false, right = false;
      foreach (var w in words)
      {
        switch (w)
        {
          case "hand": case "hands": case "fist": case "glove": case "mitt": case "mitten": hand = true; break;
          case "l": case "left": case "lft": left = true; break;
          case "r": case "right": case "rt": right = true; break;
          case "handl": case "lhand": case "lefthand": case "handleft": hand = left = true; break;
          case "handr": case "rhand": case "righthand": case "handright": hand = right = true; break;
        }
      }
      if (hand)
      {
        // A side wins only when the name says just one of them.
        if (left != right) return left ? "HandL" : "HandR";
        return "Hand";
      }
      return words.Contains("head") ? "Head" : (string)null;
    }

    /// <summary>A name broken into its lower-cased words — separators, a change between digits and letters, and camelCase all end a word.</summary>
    private static List<string> Words(string name)
    {
      var words = new List<string>();
      var sb = new StringBuilder();
      void Flush() { if (sb.Length > 0) words.Add(sb.ToString().ToLowerInvariant()); sb.Clear(); }
      for (var i = 0; i < name.Length; i++)
      {
        var c = name[i];
        if (!char.IsLetterOrDigit(c)) { Flush(); continue; }
        if (sb.Length > 0)
        {
          var prev = name[i - 1];
          // The third test splits an acronym before its last capital when a lowercase letter
          // follows, so "HTMLHand" gives "html" and "hand".
          var split = char.IsDigit(c) != char.IsDigit(prev) || (char.IsUpper(c) && char.IsLower(prev)) || (char.IsUpper(c) && char.IsUpper(prev) && i + 1 < name.Length && char.IsLower(name[i + 1]));
          if (split) Flush();
        }
        sb.Append(c);
      }
      Flush();
      return words;
    }

    /// <summary>
    /// Reads a Wavefront OBJ (with its MTL's colours) and builds the model the game reads out of it — null, with <paramref name="problem"/> said, when the file isn't one this game can use.
    /// <para>The OBJ is taken as Forward -Z and Up Y; each of <paramref name="quarterTurns"/> turns the model a quarter about the up axis. <paramref name="zUp"/> reads a model made with Z up, so it stands up rather than lying flat.</para></summary>
    public static JObject FromObj(string objText, string mtlText, out string problem, int quarterTurns = 0, bool zUp = false)
    {
      problem = null;
      if (!ReadableText(objText, MaxObjChars, "OBJ", out problem)) return null;
      var obj = new ObjFile();
      problem = obj.Read(objText);
      if (problem != null) return null;
      if (obj.Corners.Count == 0)
      {
        problem = obj.VertexCount == 0
          ? "It isn't an OBJ model: it has no vertices ('v' lines). Export it from your 3D program as Wavefront (.obj)."
          : "The OBJ has vertices but no faces ('f' lines), so there's nothing to show.";
        return null;
      }
      Dictionary<string, string> colours = null;
      if (!string.IsNullOrWhiteSpace(mtlText))
      {
        if (!ReadableText(mtlText, MaxJsonChars, "MTL", out problem)) return null;
        colours = ReadMtl(mtlText);
      }
      // Turns are brought into 0..3 even when negative: -1 becomes 3.
      return new Builder(obj, colours, ((quarterTurns % 4) + 4) % 4, zUp).Build(out problem);
    }

    /// <summary>True when the text isn't too long and doesn't hold the NULs of a binary file; says why when it doesn't.</summary>
    private static bool ReadableText(string text, int maxChars, string what, out string problem)
    {
      problem = null;
      if (string.IsNullOrWhiteSpace(text)) { problem = "The " + what + " file is empty."; return false; }
      if (text.Length > maxChars) { problem = "The " + what + " file is " + Kb(text.Length) + "; at most " + Kb(maxChars) + " is read. Make the model simpler (decimate it) and export it again."; return false; }
      // A NUL, or a run of control characters, in the first 8192 characters marks a binary file.
      var bad = 0;
      for (int i = 0, n = Math.Min(text.Length, 8192); i < n; i++)
      {
        var c = text[i];
        // A NUL or replacement character weighs 16, so one of them alone doesn't exceed the limit
        // of 16, but two do, as do seventeen other control characters.
        if (c == 0 || c == '\uFFFD') bad += 16;       // a NUL, or a character that didn't read as UTF-8
        else if (c < 32 && c != '\t' && c != '\n' && c != '\r' && c != '\f' && c != '\v') bad++;
      }
      if (bad > 16)
      {
        problem = what == "OBJ" ? "That's a binary file, not an OBJ. Export the model as Wavefront (.obj), a text file." : "That's a binary file, not a " + what + " text file.";
        return false;
      }
      return true;
    }

    /// <summary>The diffuse colour of each material an MTL names, as this game's hex ("cc3322" — no '#'); null for a material without one.</summary>
    private static Dictionary<string, string> ReadMtl(string text)
    {
      var colours = new Dictionary<string, string>(StringComparer.Ordinal);
      string current = null;
      foreach (var raw in Lines(text))
      {
        var line = Uncomment(raw);
        if (line.Length == 0) continue;
        string rest;
        var word = Keyword(line, out rest);
        // A repeated newmtl keeps the colour it already had until a new Kd replaces it.
        if (word == "newmtl") { current = rest; if (!colours.ContainsKey(current)) colours[current] = null; }
        else if (word == "kd" && current != null)
        {
          // Kd r g b, floats 0..1 — anything after the first three is ignored.
          var t = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
          double r, g, b;
          if (t.Length >= 3 && Number(t[0], out r) && Number(t[1], out g) && Number(t[2], out b)) colours[current] = Hex(r) + Hex(g) + Hex(b);
        }
      }
      return colours;
    }

    /// <summary>
    /// Each component is clamped to 0..1 before scaling, so 1.2 gives "ff" and -0.1 gives "00"; 0.5
    /// gives 128, "80".
    /// </summary>
    private static string Hex(double v) => ((int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255)).ToString("x2", CultureInfo.InvariantCulture);

    /// <summary>The file's lines, without splitting a lone '\r'.</summary>
    private static IEnumerable<string> Lines(string text)
    {
      for (int i = 0; i < text.Length;)
      {
        var j = text.IndexOf('\n', i);
        // The last line is returned even without a trailing newline; a '\r' left at a line's end
        // is removed later by the Trim in Uncomment.
        if (j < 0) j = text.Length;
        yield return text.Substring(i, j - i);
        i = j + 1;
      }
    }

    /// <summary>A line with its comment, and both ends, cut off.</summary>
    private static string Uncomment(string line)
    {
      var hash = line.IndexOf('#');
      return (hash >= 0 ? line.Substring(0, hash) : line).Trim();
    }

    /// <summary>The first word of a line, lower-cased, and what follows it (trimmed).</summary>
    private static string Keyword(string line, out string rest)
    {
      int i = 0;
      while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
      rest = i < line.Length ? line.Substring(i).Trim() : "";
      return line.Substring(0, i).ToLowerInvariant();
    }

    /// <summary>A finite number in invariant-culture notation, or false — NaN and infinities are refused.</summary>
    private static bool Number(string s, out double v) =>
      double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>How many triangles the parts hold.</summary>
    private static int CountTriangles(JObject model)
    {
      var n = 0;
      var parts = model["parts"] as JArray;
      foreach (var p in (parts == null ? Enumerable.Empty<JObject>() : parts.OfType<JObject>()))
      {
        var subs = p["submeshes"] as JArray;
        foreach (var s in (subs == null ? Enumerable.Empty<JObject>() : subs.OfType<JObject>())) n += ((s["triangles"] as JArray)?.Count ?? 0) / 3;
      }
      return n;
    }

    /// <summary>What goes wrong with a model that is too big, with what and how much to do about it.</summary>
    private static string TooBig(int bytes, int triangles, bool about = false)
    {
      // For example, 100,000 triangles at 2,000,000 bytes against a 1,000,000 cap gives 45,000:
      // the count scaled to 90% of the cap, rounded down to hundreds and never under 100. The long
      // arithmetic keeps the product from overflowing.
      var would = Math.Max(100, ((int)((long)triangles * MaxModelBytes * 9 / 10 / Math.Max(1, bytes)) / 100) * 100);
      return string.Format(CultureInfo.InvariantCulture,
        "The model is too big: {0}{1} as a 3D model ({2:N0} triangles), and one may be at most {3}. Decimate it to under {4:N0} triangles (in Blender: a Decimate modifier) and export it again.",
        about ? "about " : "", Kb(bytes), triangles, Kb(MaxModelBytes), would);
    }

    /// <summary>A byte count, in the size the player reads — KB to a megabyte, then MB.</summary>
    private static string Kb(long bytes) => bytes < 1048576 ? ((bytes + 1023) / 1024).ToString(CultureInfo.InvariantCulture) + " KB" : (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>A Wavefront OBJ's own vertices, normals and faces — every face a fan of triangles, each remembering what (OBJ) group it is in, and the material it is given.</summary>
    private sealed class ObjFile
    {
      public readonly List<double> Positions = new List<double>();
      public readonly List<double> Normals = new List<double>();

      /// <summary>One corner of a triangle — the vertex it hangs from, and the normal it is lit with (-1 where the OBJ gives none).</summary>
      public readonly List<(int Vertex, int Normal)> Corners = new List<(int, int)>();

      /// <summary>Which group each triangle is in (parallel to Corners/3).</summary>
      public readonly List<int> TriangleGroup = new List<int>();

      /// <summary>Which material each triangle is drawn with (parallel to Corners/3).</summary>
      public readonly List<int> TriangleMaterial = new List<int>();

      /// <summary>The distinct groups, as the OBJ named them (o, then g).</summary>
      public readonly List<(string O, string G)> Groups = new List<(string, string)>();

      /// <summary>The distinct materials, as the OBJ named them (usemtl) — a name no MTL defined gets the default (grey).</summary>
      public readonly List<string> Materials = new List<string>();

      public int VertexCount => Positions.Count / 3;

      public string Read(string text)
      {
        // The groups and materials, by name.
        var groupNames = new Dictionary<(string O, string G), int>();
        var materialNames = new Dictionary<string, int>(StringComparer.Ordinal);
        string o = "", g = "", material = "";
        int line = 0;
        var corners = new List<(int Vertex, int Normal)>();
        foreach (var raw in Lines(text))
        {
          line++;
          var text2 = Uncomment(raw);
          if (text2.Length == 0) continue;
          string rest;
          var word = Keyword(text2, out rest);
          switch (word)
          {
            case "v": case "vn":
              var more = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
              double a, b, c;
              if (more.Length < 3 || !Number(more[0], out a) || !Number(more[1], out b) || !Number(more[2], out c))
                return string.Format("Line {0} of the OBJ: a '{1}' line needs three numbers (it says \"{2}\").", line, word, Short(text2));
              var list = word == "v" ? Positions : Normals;
              list.Add(a); list.Add(b); list.Add(c);
              break;
            case "f":
              corners.Clear();
              var parts = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
              for (int i = 0; i < parts.Length; i++)
              {
                var part = parts[i];
                var pieces = part.Split('/');
                int vertex;
                // A negative index counts from the vertices read so far, so "-1" names the latest
                // 'v' line above this face.
                if (!Index(pieces[0], VertexCount, out vertex)) return string.Format("Line {0} of the OBJ: the face corner \"{1}\" doesn't name a vertex.", line, Short(part));
                int normal = -1;
                // Only the third slash piece is read; texture coordinates in the second are
                // ignored, and "v//n" reads as vertex and normal.
                if (pieces.Length >= 3 && pieces[2].Length > 0 && !Index(pieces[2], Normals.Count / 3, out normal))
                  return string.Format("Line {0} of the OBJ: the face corner \"{1}\" doesn't name a normal.", line, Short(part));
                corners.Add((vertex, normal));
              }
              if (corners.Count < 3) return string.Format("Line {0} of the OBJ: a face needs at least three corners.", line);
              var group = (o, g);
              if (!groupNames.TryGetValue(group, out var gi)) { gi = Groups.Count; groupNames[group] = gi; Groups.Add(group); }
              if (!materialNames.TryGetValue(material, out var mi)) { mi = Materials.Count; materialNames[material] = mi; Materials.Add(material); }
              // A face of n corners becomes n−2 triangles, all sharing its group and material; a
              // concave polygon can fan incorrectly.
              for (int i = 1; i + 1 < corners.Count; i++)   // a face is a fan — its first corner to each next two
              {
                Corners.Add(corners[0]); Corners.Add(corners[i]); Corners.Add(corners[i + 1]);
                TriangleGroup.Add(gi); TriangleMaterial.Add(mi);
              }
              break;
            case "o": o = rest; g = ""; break;
            case "g": g = rest; break;
            case "usemtl": material = rest; break;
          }
        }
        var vertices = VertexCount;
        var normals = Normals.Count / 3;
        // Positive indices are checked only here, after every line has been read.
        foreach (var c in Corners)
        {
          if (c.Vertex >= vertices) return string.Format("A face of the OBJ uses vertex {0}, but it has only {1}.", c.Vertex + 1, vertices);
          if (c.Normal >= normals) return string.Format("A face of the OBJ uses normal {0}, but it has only {1}.", c.Normal + 1, normals);
        }
        return null;
      }

      /// <summary>A 1-based OBJ index into a count of them (negative counts back from the end, the spec's relative form) — or false.</summary>
      private static bool Index(string s, int count, out int index)
      {
        index = -1;
        if (!int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i) || i == 0) return false;
        // For example, -1 with 10 read gives 9; -11 gives -1, which is refused.
        index = i > 0 ? i - 1 : count + i;
        return index >= 0;
      }

      /// <summary>A piece of the OBJ to quote in a message — cut, so a long line is not echoed whole.</summary>
      private static string Short(string s) => s.Length > 40 ? s.Substring(0, 40) + "…" : s;
    }

    /// <summary>Turns a read OBJ into the game's model.</summary>
    private sealed class Builder
    {
      private static readonly IReadOnlyList<string> PartNames = new[] { "Head", "HandL", "HandR" };

      private const int MaxVertices = 65535;          // in one part
      private const int MaxMaterials = 256;           // in the whole model
      private const int MaxTotalVertices = 131072;
      private const int MaxTotalTriangles = 262144;

      private readonly ObjFile obj;
      private readonly Dictionary<string, string> colours;   // material name to hex colour; null without an MTL

      /// <summary>Where every position and normal goes: Forward -Z / Up Y into the game's (<see cref="zUp"/> reading Z as up instead), then a left turn about Y for each quarter.</summary>
      private readonly int turns;
      private readonly bool zUp;

      private double[] p;   // the positions, turned into the game's axes
      private double[] n;   // the normals, turned and normalised; a zero normal is NaN

      public Builder(ObjFile obj, Dictionary<string, string> colours, int turns, bool zUp)
      {
        this.obj = obj;
        this.colours = colours;
        this.turns = turns;
        this.zUp = zUp;
      }

      private void ToModel(double x, double y, double z, out double ox, out double oy, out double oz)
      {
        // A model made Z-up is stood up first (+z becomes +y).
        if (zUp) { var u = z; z = -y; y = u; }

        // Mirror x.
        x = -x;
        // a quarter a time, a left turn about +y (x -> z, z -> -x)
        for (int i = 0; i < turns; i++) { var s = x; x = z; z = -s; }
        ox = x; oy = y; oz = z;
      }

      /// <summary>The game's version of the model, or null with <paramref name="problem"/> said.</summary>
      public JObject Build(out string problem)
      {
        problem = null;
        int vertices = obj.VertexCount;
        p = new double[vertices * 3];
        for (int i = 0; i < vertices; i++) ToModel(obj.Positions[3 * i], obj.Positions[3 * i + 1], obj.Positions[3 * i + 2], out p[3 * i], out p[3 * i + 1], out p[3 * i + 2]);
        var normals = obj.Normals.Count / 3;
        n = new double[normals * 3];
        for (int i = 0; i < normals; i++)
        {
          ToModel(obj.Normals[3 * i], obj.Normals[3 * i + 1], obj.Normals[3 * i + 2], out var nx, out var ny, out var nz);
          var length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
          // A zero-length normal is marked NaN, so HasNormal treats its corners as unlit and they
          // are smoothed instead.
          if (length < 1e-12) nx = ny = nz = double.NaN; else { nx /= length; ny /= length; nz /= length; }   // a zero normal counts as none
          n[3 * i] = nx; n[3 * i + 1] = ny; n[3 * i + 2] = nz;
        }

        int triangles = obj.TriangleGroup.Count;
        var corners = obj.Corners.ToArray();

        // Each triangle's own outside (wound to match where the OBJ's normals point, when it has any), and which triangles are more than a line.
        var geometric = new double[triangles * 3];
        var keep = new bool[triangles];
        Extent(p, out var lo, out var hi);
        var scale = Math.Max(hi[0] - lo[0], Math.Max(hi[1] - lo[1], hi[2] - lo[2]));
        if (!(scale > 0)) { problem = "The OBJ's vertices are all at one point: there's no shape to show."; return null; }
        // Cross gives twice the triangle's area, so its square is compared; a sliver 1e-7 of the
        // extent across, on a model 2 wide, gives about 1.6e-13, under the 4e-14 cut only when
        // thinner still. The threshold scales with the extent squared, so the test holds whatever
        // units the OBJ uses.
        var tiny = scale * scale * 1e-14;   // (2·area)² below this, against the model's extent squared, is a sliver, not a face
        int faces = 0;
        for (int i = 0; i < triangles; i++)
        {
          var (a, b, c) = (corners[3 * i], corners[3 * i + 1], corners[3 * i + 2]);
          var lit = HasNormal(a.Normal) && HasNormal(b.Normal) && HasNormal(c.Normal);
          Cross(a.Vertex, b.Vertex, c.Vertex, out var x, out var y, out var z);
          if (lit)
          {
            var ox = n[3 * a.Normal] + n[3 * b.Normal] + n[3 * c.Normal];
            var oy = n[3 * a.Normal + 1] + n[3 * b.Normal + 1] + n[3 * c.Normal + 1];
            var oz = n[3 * a.Normal + 2] + n[3 * b.Normal + 2] + n[3 * c.Normal + 2];
            // When the summed corner normals point against the wound face, the last two corners
            // swap and the face normal flips with them, so the winding always agrees with how the
            // OBJ lights the face.
            if (x * ox + y * oy + z * oz < 0) { corners[3 * i + 1] = c; corners[3 * i + 2] = b; x = -x; y = -y; z = -z; }
          }
          else
          {
            // Without normals the winding is turned back, as the mirrored x reversed it.
            corners[3 * i + 1] = c; corners[3 * i + 2] = b; x = -x; y = -y; z = -z;
          }
          geometric[3 * i] = x; geometric[3 * i + 1] = y; geometric[3 * i + 2] = z;
          keep[i] = x * x + y * y + z * z > tiny;
          if (keep[i]) faces++;
        }
        if (faces == 0) { problem = "Every face of the OBJ is flat to a line: there's no surface to show."; return null; }

        // Which part each group goes to; a hand that names no side goes by which side of x its corners sit on.
        var handOf = new int[obj.Groups.Count];   // 0 head, 1 left, 2 right
        var reach = new double[obj.Groups.Count];   // the sum of this group's corners' x
        var count = new int[obj.Groups.Count];
        for (int i = 0; i < triangles; i++)
        {
          if (!keep[i]) continue;
          var gi = obj.TriangleGroup[i];
          for (int c = 0; c < 3; c++) reach[gi] += p[3 * corners[3 * i + c].Vertex];
          count[gi] += 3;
        }
        for (int gi = 0; gi < obj.Groups.Count; gi++)
        {
          var (go, groupName) = obj.Groups[gi];
          // The g name is tried first and the o name only when g says nothing, so "o Body / g
          // HandL" lands on the left hand.
          var part = PartFor(groupName) ?? PartFor(go);
          // A sideless hand goes right when its corners' average x is positive and left otherwise,
          // including a group with no kept triangles (count zero).
          handOf[gi] = part == "HandL" ? 1 : part == "HandR" ? 2 : part == "Hand" ? (count[gi] > 0 && reach[gi] / count[gi] > 0 ? 2 : 1) : 0;
        }
        var hasHead = false;
        // Only kept triangles count: a head group made wholly of slivers leaves hasHead false, and
        // the whole model is scaled instead.
        for (int i = 0; i < triangles && !hasHead; i++) hasHead = keep[i] && handOf[obj.TriangleGroup[i]] == 0;

        // The extent the model is scaled by: the head's alone where there is one, else the whole model's.
        var lo0 = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var hi0 = new[] { double.MinValue, double.MinValue, double.MinValue };
        for (int i = 0; i < triangles; i++)
        {
          if (!keep[i]) continue;
          var skip = hasHead && handOf[obj.TriangleGroup[i]] != 0;
          if (skip) continue;
          for (int c = 0; c < 3; c++)
          {
            var v = corners[3 * i + c].Vertex;
            for (int k = 0; k < 3; k++) { if (p[3 * v + k] < lo0[k]) lo0[k] = p[3 * v + k]; if (p[3 * v + k] > hi0[k]) hi0[k] = p[3 * v + k]; }
          }
        }
        var size = Math.Max(hi0[0] - lo0[0], Math.Max(hi0[1] - lo0[1], hi0[2] - lo0[2]));
        // With a head that is flat in every axis, or no kept triangle setting the bounds, size is
        // zero or negative and the whole model's extent is used, so scaleTo is never infinite.
        if (!(size > 0)) size = scale;
        // For example, a head 40 units wide gives scaleTo 0.05, and its centre then lands at (0,
        // 1.25, 0).
        var scaleTo = 2.0 / size;   // the largest dimension becomes two, whatever units the model was in
        var centre = new[] { (lo0[0] + hi0[0]) / 2, (lo0[1] + hi0[1]) / 2, (lo0[2] + hi0[2]) / 2 };
        double[] neck = { 0, HeadCentreY, 0 };

        // The triangles around each vertex — needed only when some triangle has no normals of its own and is smoothed instead: see Smooth.
        int[] cornerStart = null, cornersAround = null;
        // The loop stops at the first triangle lacking a normal, so Incidence runs at most once,
        // and never for a fully lit OBJ.
        for (int i = 0; i < triangles && cornersAround == null; i++)
          if (keep[i] && !(HasNormal(corners[3 * i].Normal) && HasNormal(corners[3 * i + 1].Normal) && HasNormal(corners[3 * i + 2].Normal)))
            Incidence(corners, keep, vertices, out cornerStart, out cornersAround);

        // Each part's own builder — its vertices grouped by material, each vertex written once per (position, normal) it is lit with.
        var part0 = new PartBuild[3];
        for (int k = 0; k < 3; k++) part0[k] = new PartBuild(PartNames[k]);
        for (int i = 0; i < triangles; i++)
        {
          if (!keep[i]) continue;
          var b = part0[handOf[obj.TriangleGroup[i]]];
          var (a0, b0, c0) = (corners[3 * i], corners[3 * i + 1], corners[3 * i + 2]);
          var lit = HasNormal(a0.Normal) && HasNormal(b0.Normal) && HasNormal(c0.Normal);
          var tris = b.Triangles(obj.TriangleMaterial[i]);
          for (int c = 0; c < 3; c++)
          {
            var corner = corners[3 * i + c];
            double nx, ny, nz; (int A, int B, int C) key;
            // A lit corner is keyed by its OBJ normal index, so two corners sharing a vertex but
            // lit differently become two output vertices.
            if (lit) { nx = n[3 * corner.Normal]; ny = n[3 * corner.Normal + 1]; nz = n[3 * corner.Normal + 2]; key = (corner.Vertex, corner.Normal, 0); }
            else { Smooth(i, corner.Vertex, geometric, cornerStart, cornersAround, out nx, out ny, out nz); key = (corner.Vertex, -1, Quantize(nx, ny, nz)); }
            int index;
            if (!b.Index.TryGetValue(key, out index))
            {
              index = b.Count;
              b.Index[key] = index;
              for (int k = 0; k < 3; k++) b.Positions.Add((p[3 * corner.Vertex + k] - centre[k]) * scaleTo + neck[k]);
              b.Normals.Add(nx); b.Normals.Add(ny); b.Normals.Add(nz);
            }
            tris.Add(index);
          }
        }

        // The model's sizes — an estimate of 48 bytes a vertex and 18 a triangle refuses a model far too big before anything is written.
        var parts = part0.Sum(x => x.Count);
        var triTotal = part0.Sum(x => x.TriangleCount);
        // The per-part vertex cap is checked before the totals so the message names the part;
        // Target scales the whole model's triangle count by cap over have, at 90%.
        foreach (var b in part0) if (b.Count > MaxVertices) { problem = FormattableString.Invariant($"The model's {Describe(b.Name)} has {b.Count:N0} vertices, over the {MaxVertices:N0} one part may have. Decimate it to under {Target(triTotal, b.Count, MaxVertices):N0} triangles and export it again."); return null; }
        var materials = part0.Sum(x => x.MaterialCount);
        if (materials > MaxMaterials) { problem = string.Format("The model uses {0} materials, over the {1} it may have. Join materials of the same colour and export it again.", materials, MaxMaterials); return null; }
        var predicted = 48L * parts + 18L * triTotal;
        // The estimate only rejects models over three times the byte cap; a model between the cap
        // and three times it is caught by the exact StoredBytes check after the checks.
        if (parts > MaxTotalVertices || triTotal > MaxTotalTriangles || predicted > 3L * MaxModelBytes)   // three times the cap: only a model far too big fails here
        { problem = TooBig((int)Math.Min(int.MaxValue, predicted), triTotal, true); return null; }

        var model = new JObject
        {
          ["format"] = "nq-model",
          ["version"] = 1,
          ["radius"] = 1.0,
          ["anchors"] = new JObject { ["Face"] = new JArray(0.0, HeadCentreY, 1.0) },
        };
        var list = new JArray();
        // Parts with no vertices are left out, so a model with no hands, or no head, writes only
        // the parts it has.
        foreach (var b in part0) if (b.Count > 0) list.Add(b.ToJson(obj.Materials, colours));
        model["parts"] = list;

        // The game's own checks, run on the converted model.
        var say = ModelFiles.Check("fighters", model);
        // Only the first of the game's complaints is shown to the player.
        if (say.Count > 0) { problem = "The converted model doesn't pass the game's checks: " + say[0]; return null; }

        // And the exact size the file takes.
        var stored = StoredBytes(model);
        if (stored > MaxModelBytes) { problem = TooBig(stored, triTotal); return null; }
        return model;
      }

      private bool HasNormal(int index) => index >= 0 && !double.IsNaN(n[3 * index]);

      private void Cross(int a, int b, int c, out double x, out double y, out double z)
      {
        var (ax, bx, cx) = (p[3 * a], p[3 * b], p[3 * c]);
        var (ay, by, cy) = (p[3 * a + 1], p[3 * b + 1], p[3 * c + 1]);
        var (az, bz, cz) = (p[3 * a + 2], p[3 * b + 2], p[3 * c + 2]);
        double ex = bx - ax, ey = by - ay, ez = bz - az, fx = cx - ax, fy = cy - ay, fz = cz - az;
        x = ey * fz - ez * fy;
        y = ez * fx - ex * fz;
        z = ex * fy - ey * fx;
      }

      /// <summary>For each vertex, the kept triangles that use it, as a compressed-row list: <paramref name="around"/>[<paramref name="start"/>[v] .. <paramref name="start"/>[v + 1]].</summary>
      private static void Incidence((int Vertex, int Normal)[] corners, bool[] keep, int vertices, out int[] start, out int[] around)
      {
        start = new int[vertices + 1];
        for (int t = 0; t < keep.Length; t++)
          if (keep[t])
            for (int c = 0; c < 3; c++) start[corners[3 * t + c].Vertex + 1]++;
        // A prefix sum: start[v] ends up as the first slot of v's triangles in around, and
        // start[vertices] as the total count.
        for (int v = 0; v < vertices; v++) start[v + 1] += start[v];
        around = new int[start[vertices]];
        // A copy of start serves as each vertex's write cursor, so start itself still marks where
        // each vertex's run begins.
        var at = (int[])start.Clone();
        for (int t = 0; t < keep.Length; t++)
          if (keep[t])
            for (int c = 0; c < 3; c++) around[at[corners[3 * t + c].Vertex]++] = t;
      }

      /// <summary>How a vertex is lit on one of its faces: the sum of the face normals around the vertex that are within 60° of that face's, normalised; the face's own normal where there is no incidence list or more than 256 faces meet at the vertex.</summary>
      private static void Smooth(int t, int v, double[] face, int[] start, int[] around, out double x, out double y, out double z)
      {
        var (fx, fy, fz) = (face[3 * t], face[3 * t + 1], face[3 * t + 2]);
        var length = Math.Sqrt(fx * fx + fy * fy + fz * fz);
        x = fx; y = fy; z = fz;
        // Vertices with more than 256 faces keep the flat face normal, which bounds the work at
        // fan-like hubs.
        if (start != null && start[v + 1] - start[v] <= 256)
        {
          x = y = z = 0;
          for (int j = start[v]; j < start[v + 1]; j++)
          {
            var u = around[j];
            var (ox, oy, oz) = (face[3 * u], face[3 * u + 1], face[3 * u + 2]);
            var olen = Math.Sqrt(ox * ox + oy * oy + oz * oz);
            // The comparison uses unnormalised vectors scaled by both lengths, so no division is
            // needed; the face itself is always within 60° of itself and is always counted.
            if (fx * ox + fy * oy + fz * oz >= CreaseCos * length * olen) { x += ox; y += oy; z += oz; }
          }
        }
        var l = Math.Sqrt(x * x + y * y + z * z);
        // The sum includes the face's own normal, which is nonzero for every kept triangle, so l
        // is nonzero unless opposed faces cancel exactly.
        x /= l; y /= l; z /= l;
      }

      /// <summary>One key per normal a smoothed vertex can be lit with, each component rounded to 1/64.</summary>
      private static int Quantize(double x, double y, double z) => (((int)Math.Round(x * 64) + 64) * 129 + (int)Math.Round(y * 64) + 64) * 129 + (int)Math.Round(z * 64) + 64;

      private static void Extent(double[] p, out double[] lo, out double[] hi)
      {
        lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        hi = new[] { double.MinValue, double.MinValue, double.MinValue };
        for (int i = 0; i < p.Length; i += 3)
          for (int k = 0; k < 3; k++) { if (p[i + k] < lo[k]) lo[k] = p[i + k]; if (p[i + k] > hi[k]) hi[k] = p[i + k]; }
      }

      /// <summary>A part's name as the player reads it.</summary>
      private static string Describe(string part)
      {
        switch (part)
        {
          case "Head": return "head";
          case "HandL": return "left hand";
          default: return "right hand";
        }
      }

      /// <summary>A triangle count for a part of the size at hand to come to <paramref name="cap"/>.</summary>
      private static int Target(int triangles, int have, int cap) => Math.Max(100, ((int)(triangles * 0.9 * cap / Math.Max(1, have)) / 100) * 100);
    }

    /// <summary>One of a model's parts, being built: its own vertices and its triangles by material.</summary>
    private sealed class PartBuild
    {
      public readonly string Name;
      public readonly List<double> Positions = new List<double>();   // in the model's space
      public readonly List<double> Normals = new List<double>();
      public readonly Dictionary<(int Vertex, int Normal, int Quantized), int> Index = new Dictionary<(int, int, int), int>();   // Quantized is set only where Normal is -1 (a smoothed vertex)

      /// <summary>The materials this part's triangles use, in the order they first appear — the game's submeshes.</summary>
      private readonly List<(int Material, List<int> Triangles)> byMaterial = new List<(int, List<int>)>();

      public PartBuild(string name) { Name = name; }
      public int Count => Positions.Count / 3;
      public int TriangleCount => byMaterial.Sum(m => m.Triangles.Count) / 3;
      public int MaterialCount => byMaterial.Count;

      public List<int> Triangles(int material)
      {
        foreach (var m in byMaterial) if (m.Material == material) return m.Triangles;
        var tris = new List<int>();
        byMaterial.Add((material, tris));
        return tris;
      }

      /// <summary>This part in the game's model — the head's pivot at its centre height, a hand's at the centre of its extent; each material's triangles a submesh, in the MTL's colours.</summary>
      public JObject ToJson(List<string> materials, Dictionary<string, string> colours)
      {
        var pivot = new double[3];
        // The head's pivot is the neck point (0, 1.25, 0), not its extent's centre, and its pivot
        // is subtracted from the positions like a hand's.
        if (Name == "Head") pivot[1] = HeadCentreY;
        else for (int axis = 0; axis < 3; axis++)
          {
            double lo = double.MaxValue, hi = double.MinValue;
            for (int i = axis; i < Positions.Count; i += 3) { if (Positions[i] < lo) lo = Positions[i]; if (Positions[i] > hi) hi = Positions[i]; }
            pivot[axis] = Math.Round((lo + hi) / 2, 4);   // the centre of the part's extent
          }
        var positions = new JArray();
        // Positions are stored relative to the pivot, so rounding to 4 places loses no more than
        // the pivot's own rounding.
        for (int i = 0; i < Positions.Count; i++) positions.Add(Math.Round(Positions[i] - pivot[i % 3], 4));
        var normals = new JArray();
        foreach (var x in Normals) normals.Add(Math.Round(x, 4));
        var submeshes = new JArray();
        foreach (var (material, triangles) in byMaterial)
        {
          var name = materials[material];
          string hex = null;
          if (colours != null) colours.TryGetValue(name, out hex);
          // A material missing from the MTL, or given no Kd, falls back to grey.
          submeshes.Add(new JObject { ["material"] = Label(name, material), ["color"] = hex != null ? hex : Grey, ["triangles"] = new JArray(triangles.Select(t => (object)t).ToArray()) });
        }
        var part = new JObject
        {
          ["name"] = Name,
          ["parent"] = null,
          ["pivot"] = new JArray(pivot[0], pivot[1], pivot[2]),
          ["positions"] = positions,
          ["normals"] = normals,
          ["submeshes"] = submeshes,
        };
        return part;
      }

      /// <summary>A material's label: its name lower-cased, anything but ASCII letters and digits turned to underscores, at most 32 characters; "material&lt;n&gt;" where nothing is left.</summary>
      private static string Label(string name, int index)
      {
        var sb = new StringBuilder();
        var n = (name ?? "").ToLowerInvariant();
        for (int i = 0; i < n.Length && sb.Length < 32; i++)
          sb.Append(n[i] < 128 && char.IsLetterOrDigit(n[i]) ? n[i] : '_');
        // Underscores are trimmed only at the ends, after the 32-character cut, so a label can be
        // shorter than 32.
        var label = sb.ToString().Trim('_');
        // The fallback numbers from 1 in the order the materials first appear, so labels from
        // different nameless materials still differ.
        return label.Length > 0 ? label : "material" + (index + 1).ToString(CultureInfo.InvariantCulture);
      }
    }
  }
}
