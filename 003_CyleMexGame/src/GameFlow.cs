/*
 * Supports the game's menus in four parts. A tuning editor lays a game type's saved patch over its
 * base tuning, checks each typed number against the package's limits, and saves only the leaves
 * that differ. Gamepad helpers read the current pad. A per-install profile is read from JSON,
 * migrated, given a 32-byte secret if it lacks a valid one, and mirrored into a ContentPolicy that
 * Save copies back. A hosting service runs at most one listen host in this process and describes
 * where others can join it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UI = UnityEngine.UI;
using GameCommons;
using GameCommons.CustomContent;
using GameCommons.Lua;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using CyleMex.Server;

namespace CyleMex.Game
{
    /// <summary>Every tunable of a game type, keyed "section.field", with the package's limits
    /// beside them. Editing writes a tuning patch whose numbers are checked against those limits.</summary>
    public sealed class TuningEdit
    {
        /// <summary>
        /// The working tuning: the base, plus the saved patch, plus every accepted edit. Rows,
        /// ChangedCount and IsChanged read it. Set, Reset and ResetAll write it. Save diffs it
        /// against BaseTuning.
        /// </summary>
        readonly JObject edited;
        /// <summary>key → problem for text boxes that don't parse or don't pass, refusing saving.</summary>
        readonly System.Collections.Generic.Dictionary<string, string> problems = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

        /// <summary>Starts from the base tuning with the entry's saved patch applied.</summary>
        public TuningEdit(GameTypeLibrary library, GameTypeEntry entry, ContentDatabase baseContent, IContentSource baseSource)
        {
            Entry = entry;
            // Cloned so that nothing done through this editor's BaseTuning reaches the content
            // database's own object.
            BaseTuning = (JObject)baseContent.BaseTuning.DeepClone();
            Limits = baseContent.TuningLimits ?? TuningLimits.None;
            var current = library.ReadTuningPatch(entry) ?? new JObject();
            var warnings = new List<string>();
            // The saved patch is applied with TuningLimits.None, so a saved value outside the
            // current limits still loads; Rows flags it later instead of it being dropped here.
            // Both lists Apply fills are discarded. If Apply returns null, editing starts from an
            // unpatched clone of the base.
            edited = TuningPatch.Apply(BaseTuning, current, TuningLimits.None, warnings, new List<string>())
                     ?? (JObject)BaseTuning.DeepClone();
            Groups = BuildGroups(baseSource, BaseTuning);
        }

        public GameTypeEntry Entry { get; }
        public JObject BaseTuning { get; }
        public TuningLimits Limits { get; }

        /// <summary>Each group's title and the tuning sections it holds.</summary>
        public IReadOnlyList<(string Title, List<string> Sections)> Groups { get; }

        /// <summary>Every leaf of one tuning section, current value and default, ordered.</summary>
        public List<(string Key, double Default, double Value, string Problem)> Rows(string section)
        {
            // Keys come out as "section.leaf". A row's value is the edited leaf, or the default
            // when edited lacks it. Its problem is the stored complaint for that box if there is
            // one, otherwise a fresh limit check of the value. That way a saved out-of-range
            // number shows its complaint before anyone touches it. A section missing from
            // BaseTuning, or one that isn't an object, gives an empty list.
            var rows = new List<(string Key, double Default, double Value, string Problem)>();
            var obj = BaseTuning[section] as JObject;
            if (obj == null) return rows;
            foreach (var leaf in TuningPatch.Leaves(obj))
            {
                var key = section + "." + leaf.Key;
                problems.TryGetValue(key, out var problem);
                rows.Add((key, leaf.Value, TuningPatch.GetLeaf(edited, key) ?? leaf.Value,
                          problem ?? TuningPatch.NumberProblem(key, TuningPatch.GetLeaf(edited, key) ?? leaf.Value, Limits)));
            }
            return rows;
        }

        /// <summary>
        /// The number of leaves Save would write, since Save stores exactly this diff.
        /// </summary>
        public int ChangedCount => TuningPatch.CountLeaves(TuningPatch.Diff(BaseTuning, edited));

        /// <summary>
        /// GetLeaf gives nullable doubles here, so a key missing from both objects counts as
        /// unchanged, while one present in only one of them counts as changed.
        /// </summary>
        public bool IsChanged(string key)
            => TuningPatch.GetLeaf(edited, key) != TuningPatch.GetLeaf(BaseTuning, key);

        /// <summary>Seconds, frames, speed multipliers have no unit in the data itself; this is
        /// what a player needs to know they're editing what they think they are.</summary>
        public static string UnitOf(string key)
        {
            // Segment tests match whole segments anywhere in the key; the field tests look only at
            // the last one. Earlier tests win. For example, "x.cooldown.reload_time" gives "ms",
            // not "ticks", and "dash.speed_multiplier" gives "×".
            var parts = key.Split('.');
            var field = parts[parts.Length - 1];
            if (parts.Contains("cooldown") || parts.Contains("amc")) return "ms";
            if (field == "time" || field.EndsWith("_time", StringComparison.Ordinal)) return "ticks";
            if (parts.Contains("rsm")) return "× speed";
            if (field.EndsWith("multiplier", StringComparison.Ordinal)) return "×";
            return "";
        }

        /// <summary>Parses one text box. Null when it's good (and stores it), else the complaint
        /// shown beside it.</summary>
        public string Set(string key, string text)
        {
            double value;
            // Parsing uses the invariant culture with NumberStyles.Float, so "1.5" and "1e3" parse
            // but "1,5" does not. Null text is treated as empty and fails. A rejected box leaves
            // edited untouched, so the old value remains while the complaint blocks saving.
            if (!double.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                problems[key] = "not a number";
                return problems[key];
            }
            var problem = TuningPatch.NumberProblem(key, value, Limits);
            if (problem != null) { problems[key] = problem; return problem; }
            problems.Remove(key);
            TuningPatch.SetLeaf(edited, key, value);
            return null;
        }

        public void Reset(string key)
        {
            // Dropping the complaint also discards the rejected text. If the key isn't in
            // BaseTuning, nothing is written and the edited leaf stays as it is.
            problems.Remove(key);
            var original = TuningPatch.GetLeaf(BaseTuning, key);
            if (original != null) TuningPatch.SetLeaf(edited, key, original.Value);
        }

        public void ResetAll()
        {
            // Writes every base leaf back over edited; leaves that exist only in edited are not
            // removed.
            problems.Clear();
            foreach (var leaf in TuningPatch.Leaves(BaseTuning)) TuningPatch.SetLeaf(edited, leaf.Key, leaf.Value);
        }

        /// <summary>Boxes that don't parse or don't pass; "Save" refuses while any remain.</summary>
        public int ProblemCount => problems.Count;

        public string Save(GameTypeLibrary library)
        {
            // For two problems this gives "2 numbers aren't allowed: key: complaint", and for one,
            // "1 number isn't allowed: …". The key named is the dictionary's first in enumeration
            // order.
            if (problems.Count > 0)
                return problems.Count + " number" + (problems.Count == 1 ? " isn't" : "s aren't")
                       + " allowed: " + problems.First().Key + ": " + problems.First().Value;
            // A null return means saved. Any exception from the library comes back as its message
            // instead.
            try { library.SaveTuningPatch(Entry, TuningPatch.Diff(BaseTuning, edited)); return null; }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>Tuning sections grouped by the class file whose own file or actors name them;
        /// "entity" and "options" go under "Shared", everything left under "Other".</summary>
        static List<(string Title, List<string> Sections)> BuildGroups(IContentSource source, JObject tuning)
        {
            // Only top-level properties whose value is an object count as sections; top-level
            // scalars never get a group.
            var sections = new System.Collections.Generic.HashSet<string>(
                tuning.Properties().Where(p => p.Value is JObject).Select(p => p.Name),
                System.StringComparer.Ordinal);
            var used = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            var result = new List<(string Title, List<string> Sections)>();
            // Each class file's group holds its own "tuning" section plus those named by JSON
            // files under "actors/<class file name>". A section claimed by one class can still
            // join another class's group, because used is not checked here. The title upper-cases
            // only the first letter, so "ninja" becomes "Ninja". Classes that name no existing
            // section get no group.
            foreach (var path in source.List("classes", ".json", false))
            {
                var file = Path.GetFileNameWithoutExtension(path);
                var own = new List<string>();
                var built = SectionOf(source, path);
                if (built != null && sections.Contains(built)) own.Add(built);
                foreach (var actor in source.List("actors/" + file, ".json", true))
                {
                    var include = SectionOf(source, actor);
                    if (include != null && sections.Contains(include) && !own.Contains(include)) own.Add(include);
                }
                if (own.Count == 0) continue;
                foreach (var s in own) used.Add(s);
                result.Add((char.ToUpperInvariant(file[0]) + file.Substring(1), own));
            }
            // The used.Add call in the filter leaves out "entity" or "options" when a class
            // already claimed it. It also marks them used so they don't reappear under Other.
            var classless = new[] { "entity", "options" }.Where(s => sections.Contains(s) && used.Add(s)).ToList();
            if (classless.Count > 0) result.Add(("Shared", classless));
            // Sections no class claimed, in ordinal order.
            var orphaned = sections.Where(s => !used.Contains(s)).OrderBy(s => s, System.StringComparer.Ordinal).ToList();
            if (orphaned.Count > 0) result.Add(("Other", orphaned));
            return result;
        }

        /// <summary>A JSON file's "tuning" string; null when it has none or can't be read.</summary>
        static string SectionOf(IContentSource source, string path)
        {
            try
            {
                // A read or parse failure, or a "tuning" that is missing or isn't a string, gives
                // null, so that file adds no section.
                var o = JObject.Parse(source.ReadText(path))["tuning"];
                return o is JValue value && value.Type == JTokenType.String ? (string)value : null;
            }
            catch (Exception) { return null; }
        }
    }

    public static class GamepadInput
    {
        /// <summary>
        /// Indexed by the stick's angle in eighths, counterclockwise from +x. Index 1 (stick
        /// up-right) maps to (1, -1), so pushing up yields a negative y.
        /// </summary>
        static readonly Vector2Int[] Octants =
        {
            new Vector2Int(1, 0), new Vector2Int(1, -1), new Vector2Int(0, -1), new Vector2Int(-1, -1),
            new Vector2Int(-1, 0), new Vector2Int(-1, 1), new Vector2Int(0, 1), new Vector2Int(1, 1)
        };

        /// <summary>
        /// Null when no gamepad is connected. Move and AnyButtonPressed take a pad without checking
        /// for null; the static properties below do check.
        /// </summary>
        public static UnityEngine.InputSystem.Gamepad Pad => UnityEngine.InputSystem.Gamepad.current;

        public static Vector2Int Move(UnityEngine.InputSystem.Gamepad p, float deadzone)
        {
            var v = p.leftStick.ReadValue();
            if (v.magnitude < deadzone) return Vector2Int.zero;
            // Atan2 divided by π/4 rounds to a value from -4 to 4; adding 8 and taking the
            // remainder maps it to 0–7. For example, stick (-1, -0.1) gives -3.04 rad → -3.87 → -4
            // → index 4 → (-1, 0). The deadzone is tested against the stick's length, so it is
            // circular.
            var oct = Mathf.RoundToInt(Mathf.Atan2(v.y, v.x) / (Mathf.PI / 4f));
            var dir = Octants[(oct + 8) % 8];
            return dir;
        }

        public static bool AnyButtonPressed(UnityEngine.InputSystem.Gamepad p)
        {
            // Each control counts only on the frame it went down; holding it does not repeat.
            return p.buttonSouth.wasPressedThisFrame || p.buttonEast.wasPressedThisFrame
                || p.buttonWest.wasPressedThisFrame || p.buttonNorth.wasPressedThisFrame
                || p.leftShoulder.wasPressedThisFrame || p.rightShoulder.wasPressedThisFrame
                || p.leftTrigger.wasPressedThisFrame || p.rightTrigger.wasPressedThisFrame
                || p.startButton.wasPressedThisFrame || p.selectButton.wasPressedThisFrame
                || p.leftStickButton.wasPressedThisFrame || p.rightStickButton.wasPressedThisFrame
                || Dpad(p);
        }

        static bool Dpad(UnityEngine.InputSystem.Gamepad p)
        {
            return p.dpad.up.wasPressedThisFrame || p.dpad.down.wasPressedThisFrame
                || p.dpad.left.wasPressedThisFrame || p.dpad.right.wasPressedThisFrame;
        }

        /// <summary>The pad's menu (start) button.</summary>
        public static bool MenuPressed => Pad != null && Pad.startButton.wasPressedThisFrame;

        /// <summary>The B button, for backing out of requests and popups.</summary>
        public static bool BackPressed => Pad != null && Pad.buttonEast.wasPressedThisFrame;

        public static bool ConfirmPressed => Pad != null && Pad.buttonSouth.wasPressedThisFrame;
        public static bool DpadPressed => Pad != null && Dpad(Pad);

        /// <summary>
        /// The left stick's up/down/left/right are its direction buttons, so a push counts once, on
        /// the frame it crosses their press point.
        /// </summary>
        public static bool NavigatePressed =>
            DpadPressed || (Pad != null && (Pad.leftStick.up.wasPressedThisFrame
                || Pad.leftStick.down.wasPressedThisFrame || Pad.leftStick.left.wasPressedThisFrame
                || Pad.leftStick.right.wasPressedThisFrame));

        /// <summary>A control's short name on the current pad, in caps for labels.</summary>
        public static string ButtonName(string path)
        {
            // With no pad, or no matching control, the name comes from the path alone. Otherwise
            // the found control is passed so the text can follow that device's names.
            var control = Pad == null ? null : UnityEngine.InputSystem.InputControlPath.TryFindControl(Pad, path);
            return UnityEngine.InputSystem.InputControlPath.ToHumanReadableString(path,
                UnityEngine.InputSystem.InputControlPath.HumanReadableStringOptions.OmitDevice
                | UnityEngine.InputSystem.InputControlPath.HumanReadableStringOptions.UseShortNames, control).ToUpperInvariant();
        }
    }

    public sealed class ClientProfile
    {
        /// <summary>2 added the master volume; an older file gets DefaultMasterVolume.</summary>
        public const int CurrentVersion = 2;
        public const int DefaultMasterVolume = 10;

        /// <summary>
        /// A file without this field keeps 0, so it reads as older than CurrentVersion and gets
        /// migrated.
        /// </summary>
        public int profileVersion = 0;
        public string name;
        /// <summary>Base-64 secret created once for this install.</summary>
        public string installSecret;
        public string lastClass;
        public string server;
        public int masterVolume = DefaultMasterVolume;
        public int musicVolume = 10;
        public int effectsVolume = 10;
        public bool fullscreen = true;
        public bool screenShake = true;
        public bool rumble = true;
        public bool vsync = true;
        public bool showFps;
        public bool predictMyActions = true;
        public bool predictMyAbilities = true;
        public bool predictMyShots;
        public bool blockCustomScripts;
        public string customArt = "ask";
        public List<string> crashBlockedTypes = new List<string>();

        /// <summary>
        /// Not written to the file; Load sets it to the path the profile was read from.
        /// </summary>
        [JsonIgnore] public string Path { get; private set; }
        [JsonIgnore] public ContentPolicy Policy { get; private set; } = new ContentPolicy();
        [JsonIgnore] public bool HasName => !string.IsNullOrWhiteSpace(name);

        public static ClientProfile Load(string path)
        {
            ClientProfile p = null;
            try
            {
                if (System.IO.File.Exists(path))
                    p = Newtonsoft.Json.JsonConvert.DeserializeObject<ClientProfile>(System.IO.File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Profile] {path} is unreadable, starting fresh: {e.Message}");
            }
            // Also covers a file whose JSON is just null. A fresh profile takes the current
            // fullscreen state and the current version, so it skips migration; it still gets a
            // secret below and is therefore saved.
            if (p == null) p = new ClientProfile { fullscreen = Screen.fullScreen, profileVersion = CurrentVersion };
            p.Path = path;
            var changed = false;
            if (p.profileVersion < CurrentVersion)
            {
                // The migration overwrites whatever the file held: a version-1 file with
                // masterVolume 3 loads as 10.
                p.masterVolume = DefaultMasterVolume;
                p.profileVersion = CurrentVersion;
                changed = true;
            }
            // A secret that is missing, not base-64, or not exactly 32 bytes is replaced with new
            // bytes from the system's cryptographic generator. A damaged value therefore becomes a
            // different secret.
            if (p.SecretBytes() == null)
            {
                var secret = new byte[32];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(secret);
                p.installSecret = Convert.ToBase64String(secret);
                changed = true;
            }
            // From here on, Policy is the live copy. Save copies it back over the plain fields, so
            // setting those fields directly after Load is undone by the next Save.
            p.Policy = ContentPolicy.From(p.predictMyActions, p.blockCustomScripts, p.customArt, p.crashBlockedTypes);
            p.Policy.PredictMyAbilities = p.predictMyAbilities;
            p.Policy.PredictMyShots = p.predictMyShots;
            // Clamped to 0–10 (15 becomes 10, -2 becomes 0). The clamped values reach disk only
            // when a migration, a new secret or a later Save writes them.
            p.masterVolume = Mathf.Clamp(p.masterVolume, 0, 10);
            p.musicVolume = Mathf.Clamp(p.musicVolume, 0, 10);
            p.effectsVolume = Mathf.Clamp(p.effectsVolume, 0, 10);
            if (changed) p.Save();
            return p;
        }

        /// <summary>Non-null and correctly sized, or null (the caller treats that as "no secret").</summary>
        public byte[] SecretBytes()
        {
            try
            {
                var bytes = string.IsNullOrEmpty(installSecret) ? null : Convert.FromBase64String(installSecret);
                return bytes != null && bytes.Length == 32 ? bytes : null;
            }
            catch (FormatException) { return null; }
        }

        public void Save()
        {
            predictMyActions = Policy.PredictMyActions;
            predictMyAbilities = Policy.PredictMyAbilities;
            predictMyShots = Policy.PredictMyShots;
            blockCustomScripts = Policy.BlockCustomScripts;
            customArt = ContentPolicy.ArtName(Policy.CustomArt);
            crashBlockedTypes = Policy.CrashBlockedHex();
            try
            {
                // Serialising to a .tmp file first means a failed write leaves the existing
                // profile in place. Every failure here is logged, never thrown.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                var tmp = Path + ".tmp";
                File.WriteAllText(tmp, Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
                if (File.Exists(Path)) File.Delete(Path);
                File.Move(tmp, Path);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Profile] could not save {Path}: {e.Message}");
            }
        }
    }

    /// <summary>Games hosted from the menu, in this process: a listen host that runs the matches
    /// and logs to Unity's console.</summary>
    public sealed class HostingService : IDisposable
    {
        /// <summary>
        /// Replaced by SetContent. content caches the StandardContent loaded from it across Start
        /// calls, and SetContent clears it so the next Start reloads.
        /// </summary>
        IContentSource baseContent;
        StandardContent content;
        readonly string version;
        readonly BadWords badWords;
        ListenHost host;
        /// <summary>
        /// Both of these are read only inside Start, so a change applies to the next host started.
        /// </summary>
        public string SavesRoot;
        public bool LoopbackOnly;

        public HostingService(IContentSource baseContent, string version, BadWords badWords)
        {
            this.baseContent = baseContent;
            this.version = version ?? "";
            this.badWords = badWords ?? BadWords.None;
        }

        public ListenHost Current => host;
        public bool IsHosting => host != null;
        /// <summary>
        /// True only while a host object is kept but reports it has stopped running; after Stop,
        /// IsHosting and Ended are both false.
        /// </summary>
        public bool Ended => host != null && !host.IsRunning;

        /// <summary>For a package updated while the game is running; the next room hosted uses it.</summary>
        public void SetContent(IContentSource source) { baseContent = source; content = null; }

        /// <summary>Stops any earlier host and starts a new one; null on success, else why it failed.</summary>
        public string Start(Net.RoomSettings settings, string password, string hostName, byte[] secret, RendezvousSetup rendezvous, PackageSnapshot gameType = null)
        {
            // Stopping first keeps at most one host alive per service.
            Stop();
            try
            {
                LuaTypes.RegisterOnce();
                if (content == null) content = StandardContent.Load(baseContent, new DebugLuaLog());
                var log = new UnityHostLog();
                var runnerOptions = new MatchRunnerOptions { LoadOnThread = true, AllowPrediction = true, Log = log };
                // Copied into a local so the runners built by this host's factory keep the source
                // from this Start, even if SetContent later swaps baseContent.
                var source = baseContent;
                // With LoopbackOnly set, the server binds to the loopback address, so only this
                // machine can connect.
                host = ListenHost.Start(new ListenOptions
                {
                    Mode = ListenMode.Listen,
                    Settings = settings,
                    GameType = gameType,
                    BaseSource = baseContent,
                    Password = password ?? "",
                    HostName = hostName,
                    HostSecret = secret,
                    Content = content,
                    Runners = new MatchRunnerFactory(_ => new MatchRunner(source, runnerOptions)),
                    Log = log,
                    ServerVersion = version,
                    BadWords = badWords,
                    Rendezvous = rendezvous,
                    Saves = SavesRoot != null ? new SaveStore(SavesRoot) : null,
                    Tune = LoopbackOnly ? (Action<ServerConfig>)(c => c.BindAddress = System.Net.IPAddress.Loopback) : null
                }, out var error);
                // A null host means ListenHost refused, and its error text is returned. An
                // exception instead leaves host null and returns a message built from it.
                if (host == null) return error;
                Debug.Log($"[Host] hosting on UDP {host.Port} ({(rendezvous != null ? "LAN + listed online" : "LAN")}), LAN {string.Join(", ", host.LanAddresses)}");
                return null;
            }
            catch (Exception e)
            {
                host = null;
                Debug.LogError("[Host] couldn't start the game on this PC: " + e);
                return "Couldn't start the game on this PC: " + e.Message;
            }
        }

        public void Stop()
        {
            if (host == null) return;
            // host is cleared before stopping, so the service counts as not hosting even if h.Stop
            // throws.
            var h = host;
            host = null;
            try { h.Stop(); }
            catch (Exception e) { Debug.LogWarning("[Host] stopping the game on this PC: " + e.Message); }
        }

        public void Dispose() => Stop();

        public string Address
        {
            get
            {
                // With no LAN address, this falls back to "port N".
                if (host == null) return "";
                var ip = host.LanAddresses.FirstOrDefault();
                return ip == null ? $"port {host.Port}" : $"{ip}:{host.Port}";
            }
        }

        /// <summary>Where others can join, and the listing's state ("listing it…", "listed", or why
        /// it isn't). Empty when there's no host.</summary>
        public string WhereLine()
        {
            if (host == null) return "";
            var where = "Hosting on " + Address;
            var status = host.Rendezvous;
            // No rendezvous status means no online listing was set up, so the line points at
            // forwarding the UDP port instead. Other states print the status's own text.
            if (status == null)
                return where + $" · LAN only (for internet play without the online server, forward UDP {host.Port})";
            switch (status.State)
            {
                case RendezvousState.Connecting: return where + " · listing it on the online server…";
                case RendezvousState.Open: return where + " · listed online: anyone can join, no port forwarding needed";
                default: return where + " · " + status.Text;
            }
        }

        /// <summary>
        /// One instance per Start is shared by the host and every runner it creates, so all their
        /// messages reach Unity's console with the "[Host]" prefix.
        /// </summary>
        sealed class UnityHostLog : IServerLog
        {
            public void Info(string message) => Debug.Log("[Host] " + message);
            public void Warn(string message) => Debug.LogWarning("[Host] " + message);
            public void Error(string message) => Debug.LogError("[Host] " + message);
        }
    }
}
