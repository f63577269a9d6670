using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GameCommons.CustomContent;
using Newtonsoft.Json.Linq;
using CyleMex.Model;
using CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.View3D
{
    /// <summary>
    /// One kind's models, by class id, read once. <c>fighters</c>, <c>enemies</c>
    /// and <c>traps</c> are separate sets so a trap's id never shadows a class.
    /// </summary>
    public sealed class ModelLibrary : IDisposable
    {
        readonly string kind, folder, packageFolder;
        readonly Dictionary<string, Model3D> loaded = new Dictionary<string, Model3D>();

        public ModelLibrary(string kind)
        {
            this.kind = kind;
            folder = Path.Combine(Application.streamingAssetsPath, "View3D", kind);
            packageFolder = kind.ToLowerInvariant();
        }

        // Models read ahead on a background thread, keyed by kind and id
        static readonly object readAheadLock = new object();
        static readonly Dictionary<string, ReadAhead> readAhead = new Dictionary<string, ReadAhead>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> asked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads the games' models on a background thread; the reads are best effort.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Preload()
        {
            // Cleared before the thread starts so entries from an earlier load never answer for
            // this one.
            lock (readAheadLock) { readAhead.Clear(); asked.Clear(); }
            var root = Path.Combine(Application.streamingAssetsPath, "View3D");
            if (!Directory.Exists(root)) return;
            new Thread(() => ReadAll(root))
            {
                IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "View3D models",
            }.Start();
        }

        static void ReadAll(string root)
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(root))
                {
                    var kind = Path.GetFileName(dir);
                    foreach (var file in Directory.GetFiles(dir, "*.json"))
                    {
                        // Pose files sit beside their models and are read with them, not as models
                        // of their own.
                        if (file.EndsWith(".poses.json", System.StringComparison.OrdinalIgnoreCase)) continue;
                        var id = kind + "/" + Path.GetFileNameWithoutExtension(file);
                        // Ids the main thread has already asked for are skipped, so the reader
                        // spends no time on a model that will be built from disk anyway.
                        lock (readAheadLock) if (asked.Contains(id)) continue;
                        ReadAhead got;
                        try
                        {
                            got = new ReadAhead { Data = Model3D.Read(File.ReadAllText(file)) };
                            var pose = Path.ChangeExtension(file, ".poses.json");
                            if (File.Exists(pose)) got.Poses = FighterPoses.Parse(File.ReadAllText(pose));
                        }
                        catch (Exception) { continue; }
                        // Checked again under the lock: the main thread may have asked for this id
                        // while the file was being read, and a late entry would then never be
                        // taken or freed.
                        lock (readAheadLock) if (!asked.Contains(id)) readAhead[id] = got;
                    }
                }
            }
            catch (Exception) { }   // a slower machine just builds on the main thread
        }

        /// <summary>The read-ahead for <paramref name="id"/>, if any; marks it asked for so the reader won't add it later.</summary>
        ReadAhead TakeReadAhead(string id)
        {
            var key = kind + "/" + id;
            lock (readAheadLock)
            {
                // Marked asked even on a miss, so a read that finishes after this call is dropped
                // rather than left in the table.
                asked.Add(key);
                if (!readAhead.TryGetValue(key, out var got)) return null;
                // Removed once taken: each read-ahead is built into one model only, and the table
                // does not keep it alive.
                readAhead.Remove(key);
                return got;
            }
        }

        readonly Dictionary<string, Model3D> own = new Dictionary<string, Model3D>();
        Hash32 ownPackage;
        Func<string, string> readOwn;

        /// <summary>
        /// The game type's own model by this id, or the games' one on disk when
        /// the game type has none or it won't read.
        /// </summary>
        public Model3D Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (readOwn != null)
            {
                // A miss is cached as null too, so a package without this model is not asked again
                // every call.
                if (!own.TryGetValue(id, out var got)) { got = LoadOwn(id); own[id] = got; }
                if (got != null) return got;
            }
            // Reached both when no package is in use and when the package's model is null.
            return GetGames(id); // the games' word stays where the game type has none
        }

        Model3D GetGames(string id)
        {
            if (loaded.TryGetValue(id, out var model)) return model;
            model = Load(id);
            loaded[id] = model;
            return model;
        }

        /// <summary>
        /// Switch to a game type's own art, or back to the games' (an empty
        /// hash). Safe to call every frame; it costs nothing when nothing changes.
        /// </summary>
        public void UsePackage(Hash32 package, Func<string, string> readText)
        {
            // A package without a reader counts as the games' own art, so readOwn is never set to
            // null while a hash is kept.
            if (readText == null) package = default;
            // Equal hashes keep the models already built, which is what makes a call every frame
            // cost nothing.
            if (package == ownPackage) return;
            // Own models are destroyed before the switch so meshes from the old package never
            // outlive it.
            DropOwn();
            ownPackage = package;
            readOwn = package.IsZero ? null : readText;
        }

        void DropOwn()
        {
            foreach (var model in own.Values) model?.Dispose();
            own.Clear();
        }

        Model3D LoadOwn(string id)
        {
            var isFighter = packageFolder == "fighters";
            // A fighter's own pose list is read before anything else
            var ownPoses = isFighter ? OwnPoses(id) : null;
            var path = ModelFiles.PathOf(packageFolder, id);
            var text = path != null ? readOwn(path) : null;
            if (text == null)
            {
                // A game type can give a games' fighter its own way of standing, and
                // keep the games' model with it
                if (ownPoses == null) return null;
                var borrowed = GetGames(id);
                // The clone shares the games' meshes, so disposing it with the package leaves the
                // cached games' model whole.
                return borrowed?.WithPoses(ownPoses);
            }
            Model3D model;
            try
            {
                var json = ModelFiles.Read(packageFolder, text, PackageLimits.Protocol.MaxJsonDepth, out var reason);
                if (json == null) { Debug.LogWarning("[View3D] The game type's " + path + ": " + reason); return null; }
                model = Model3D.Build(json.ToObject<Model3D.ModelJson>(), id);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[View3D] The game type's " + path + ": " + exception.Message);
                return null;
            }
            // A game-made fighter's way of standing is its own, or else the games'
            // one by the same id
            if (isFighter) model.Poses = ownPoses ?? GamesPoses(id);
            return model;
        }

        FighterPoses OwnPoses(string id)
        {
            var path = ModelFiles.PathOf("poses", id);
            var text = path != null ? readOwn(path) : null;
            if (text == null) return null;
            try
            {
                var json = ModelFiles.Read("poses", text, PackageLimits.Protocol.MaxJsonDepth, out var reason);
                if (json != null) return FighterPoses.From(json);
                Debug.LogWarning("[View3D] The game type's " + path + ": " + reason);
            }
            catch (Exception exception) { Debug.LogWarning("[View3D] The game type's " + path + ": " + exception.Message); }
            return null;
        }

        FighterPoses GamesPoses(string classId)
        {
            // The games' model, once loaded, already holds its poses, so the file is not read
            // twice.
            if (loaded.TryGetValue(classId, out var model) && model != null) return model.Poses;
            // Ids with path characters or ".." are refused so a class id cannot reach outside this
            // kind's folder.
            if (classId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || classId.Contains("..")) return null;
            var path = Path.Combine(folder, classId + ".poses.json");
            if (!File.Exists(path)) return null;
            try { return FighterPoses.Parse(File.ReadAllText(path)); }
            catch (Exception exception) { Debug.LogWarning("[View3D] " + path + ": " + exception.Message); return null; }
        }

        Model3D Load(string classId)
        {
            // Same guard as for poses: the id becomes part of a file path.
            if (classId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || classId.Contains("..")) return null;
            var path = Path.Combine(folder, classId + ".json");
            // Taken before the file check, so a read-ahead is used even if the file has since
            // gone, and the id is marked asked either way.
            var readAhead = TakeReadAhead(classId);
            if (readAhead == null && !File.Exists(path)) return null;
            Model3D model;
            try
            {
                // The mesh arrays are made here either way, on the main thread
                model = readAhead != null ? Model3D.Build(readAhead.Data, classId)
                    : Model3D.Parse(File.ReadAllText(path), classId);
            }
            catch (Exception exception) { Debug.LogWarning("[View3D] " + path + ": " + exception.Message); return null; }
            // A read-ahead already carries its poses, or none, so the pose file is not looked for
            // again.
            if (readAhead != null) { model.Poses = readAhead.Poses; return model; }
            var posePath = Path.Combine(folder, classId + ".poses.json");
            if (File.Exists(posePath))
                try { model.Poses = FighterPoses.Parse(File.ReadAllText(posePath)); }
                catch (Exception exception) { Debug.LogWarning("[View3D] " + posePath + ": " + exception.Message); }
            return model;
        }

        public void Dispose()
        {
            DropOwn();
            // Nulls are skipped because loaded caches misses as null.
            foreach (var model in loaded.Values) model?.Dispose();
            loaded.Clear();
        }

        sealed class ReadAhead
        {
            public Model3D.ModelJson Data;
            public FighterPoses Poses;
        }
    }

    /// <summary>
    /// One model: coloured Unity meshes jointed so a part turns about its own
    /// pivot, the way a robot's head moves on its neck.
    /// </summary>
    public sealed class Model3D : IDisposable
    {
        public string Id;

        /// <summary>The model's radius in its own units; one when the file gives none.</summary>
        public float Radius = 1f;

        public float Lift;

        public float PixelsPerUnit;

        /// <summary>True when the file asks for the model to be fitted onto its subject's hit box.</summary>
        public bool FitsHitBox;
        public ShapeKind? FitShape;
        public bool FitsHeight;
        public bool Shadow = true;

        public string Anchor;

        public readonly Dictionary<string, Vector3> Anchors = new Dictionary<string, Vector3>();

        public Part[] Parts;
        public FighterPoses Poses;

        public const string Head = "Head";

        public Part Find(string name) => Array.Find(Parts, p => p.Name == name);

        public const string HandLeft = "HandL";

        public const string HandRight = "HandR";

        /// <summary>
        /// A second reference to the same meshes, but with its own poses: it can be
        /// animated without changing the copy it was made from.
        /// </summary>
        public Model3D WithPoses(FighterPoses poses)
        {
            // A shallow copy: Parts and their meshes are the same objects as the source's.
            var clone = (Model3D)MemberwiseClone();
            clone.Poses = poses;
            clone.sharesMeshes = true; // destroying this clone must not take the meshes it was made from
            return clone;
        }

        bool sharesMeshes;

        public static Model3D Parse(string json, string label) => Build(Read(json), label);

        /// <summary>Reading the numbers, which needs no mesh of the model's own; the games' set can be read a thread ahead.</summary>
        internal static ModelJson Read(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ModelJson>(json);
        }

        internal static Model3D Build(ModelJson data, string label)
        {
            // Checked before anything is made so a wrong file throws without leaving meshes
            // behind.
            if (data == null || data.format != "nq-model" || data.parts == null)
                throw new InvalidDataException("not an nq-model file");
            // Version 0 and 1 both build; only newer files are refused.
            if (data.version > 1)
                throw new InvalidDataException($"model version {data.version} is newer than this game");

            var model = new Model3D
            {
                Id = label,
                Radius = data.radius > 0 ? data.radius : 1,
                PixelsPerUnit = Mathf.Max(0, data.pixels),
                FitsHitBox = data.fit == "hitbox",
                FitShape = data.fitShape == "circle" ? ShapeKind.Circle
                    : data.fitShape == "box" ? ShapeKind.Box : (ShapeKind?)null,
                FitsHeight = data.fitHeight ?? false,
                Shadow = data.shadow ?? true,
                Anchor = data.anchor,
                Lift = Mathf.Max(0, data.lift),
            };
            var parts = new List<Part>();
            foreach (var p in data.parts)
            {
                // Checked for every part before its mesh is made; a bad part throws and the whole
                // model is refused.
                if (string.IsNullOrEmpty(p.name) || p.positions == null || p.positions.Length % 3 != 0 || p.submeshes == null)
                    throw new InvalidDataException($"part '{p.name}' is malformed");
                parts.Add(BuildPart(p, label));
            }
            model.Parts = parts.ToArray();
            // An anchor that isn't three numbers is skipped
            if (data.anchors != null)
                foreach (var pair in data.anchors)
                    if (pair.Value != null && pair.Value.Length == 3) model.Anchors[pair.Key] = ToVector(pair.Value, 0);
            return model;
        }

        static Part BuildPart(PartJson p, string label)
        {
            int count = p.positions.Length / 3;
            var positions = new Vector3[count];
            float reach = 0;
            for (int i = 0; i < count; i++)
            {
                positions[i] = ToVector(p.positions, i * 3);
                // Reach is the farthest vertex from the part's origin. For example a vertex at (3,
                // 4, 0) gives a reach of 5.
                reach = Mathf.Max(reach, positions[i].magnitude);
            }
            var mesh = new Mesh { name = label + ":" + p.name };
            // Above 65535 vertices a 16-bit index can't address every vertex, so 32-bit indices
            // are used. For example 70000 vertices need UInt32.
            if (count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = positions;
            mesh.subMeshCount = p.submeshes.Length;
            var colors = new Color[p.submeshes.Length];
            var labels = new string[p.submeshes.Length];
            for (int i = 0; i < p.submeshes.Length; i++)
            {
                var submesh = p.submeshes[i];
                var tris = submesh.triangles ?? Array.Empty<int>();
                if (tris.Length % 3 != 0)
                    throw new InvalidDataException($"part '{p.name}': a triangle list isn't whole triangles");
                // Every index must fall inside this part's vertices, or Unity would reject the
                // triangles.
                foreach (var t in tris)
                    if (t < 0 || t >= count)
                        throw new InvalidDataException($"part '{p.name}': a triangle points past its vertices");
                // Bounds are not computed per submesh; they are recalculated once after all
                // triangles are set.
                mesh.SetTriangles(tris, i, false);
                // A colour that won't parse shows magenta so it is easy to spot.
                colors[i] = CyleMex.Presentation.TeamColors.Parse("#" + submesh.color, Color.magenta);
                labels[i] = submesh.material ?? "";
            }
            // Normals are used only when there is one per vertex; otherwise Unity derives them
            // from the triangles.
            if (p.normals != null && p.normals.Length == p.positions.Length)
            {
                var normals = new Vector3[count];
                for (int i = 0; i < count; i++) normals[i] = ToVector(p.normals, i * 3);
                mesh.normals = normals;
            }
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Passing true frees the CPU copy after upload, so the mesh can't be read or changed
            // from script afterwards.
            mesh.UploadMeshData(true);
            return new Part
            {
                Name = p.name, Parent = p.parent, Pivot = p.pivot != null && p.pivot.Length == 3 ? ToVector(p.pivot, 0) : Vector3.zero,
                Mesh = mesh, Colors = colors, Labels = labels, Hidden = p.hidden, Reach = reach,
                Columns = p.cols != null && p.cols.Length != 0 ? p.cols : null,
                Rows = p.rows != null && p.rows.Length != 0 ? p.rows : null,
                Tint = p.tint == "plain" ? PartTint.Plain : p.tint == "tinted" ? PartTint.Tinted : PartTint.Game,
                Spin = p.spin != null && p.spin.Length == 3 ? ToVector(p.spin, 0) : Vector3.zero,
            };
        }

        static Vector3 ToVector(float[] values, int at) => new Vector3(values[at], values[at + 1], values[at + 2]);

        public void Dispose()
        {
            // A second call does nothing, since Parts is null after the first.
            if (Parts == null) return;
            // A clone from WithPoses shares its meshes, so only the model that made them destroys
            // them.
            if (!sharesMeshes)
                foreach (var part in Parts) if (part.Mesh != null) UnityEngine.Object.Destroy(part.Mesh);
            Parts = null;
        }

        public sealed class Part
        {
            public string Name;
            public string Parent;
            public Vector3 Pivot;
            public Mesh Mesh;
            public Color[] Colors;
            public string[] Labels;
            public bool Hidden;
            public float Reach;
            public int[] Columns;
            public int[] Rows;
            public PartTint Tint;
            public Vector3 Spin;
        }

        internal sealed class ModelJson
        {
            public string format;
            public int version;
            public string id;
            /// <summary>
            /// Starts at one, so a file without a radius gets one.
            /// </summary>
            public float radius = 1;
            public float pixels;
            public string fit, fitShape;
            public bool? fitHeight, shadow;
            public string anchor;
            public float lift;
            public PartJson[] parts;
            public Dictionary<string, float[]> anchors;
        }
        internal sealed class PartJson
        {
            public string name, parent;
            public bool hidden;
            public int[] cols, rows;
            public string tint;
            public float[] spin;
            public float[] pivot, positions, normals;
            public SubmeshJson[] submeshes;
        }
        internal sealed class SubmeshJson
        {
            public string material, color;
            public int[] triangles;
        }
    }
}
