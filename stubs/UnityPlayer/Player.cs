// Stand-in for the Unity player: loads the game's assemblies, runs their [RuntimeInitializeOnLoadMethod] methods in
// Unity's order of phases, then runs frames until Application.Quit (its code is the exit code) or a frame limit.
// The screen is text: commands on standard input, one a line, run between frames:
//   frames N | screen | point X Y | point NAME | click NAME | drag NAME ONTO | type NAME TEXT | set NAME VALUE
//   | key KEY | hold KEY N | quit
// With input redirected, frames run only by "frames N" and, after the end of the input, until quit or the limit;
// from a terminal, frames keep running at 60 per second while commands are typed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace UnityPlayer
{
    public static class Player
    {
        /// <summary>
        /// The Unity player has no frame limit; here, reaching it ends Run with a printed notice
        /// and exit code 1 in place of the Application.Quit code.
        /// </summary>
        public const int FrameLimit = 100000;
        private const double FrameSeconds = 1.0 / 60.0;

        private static readonly RuntimeInitializeLoadType[] Phases =
        {
            RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad,
        };

        private static int frames, pacedFrames;
        private static Stopwatch clock;
        private static bool pacing;

        public static int Run(string[] args, TextReader input, TextWriter output, bool paced)
        {
            EngineHost.Reset();
            TextScreen.Reset();
            frames = pacedFrames = 0;
            pacing = paced;
            clock = Stopwatch.StartNew();
            RunInitializers();
            if (paced && ReferenceEquals(input, Console.In) && !Console.IsInputRedirected) RunInteractive(input, output);
            else RunScripted(input, output);
            bool limited = !EngineHost.QuitRequested;
            if (limited) output.WriteLine("frame limit reached (" + FrameLimit + " frames)");
            EngineHost.Quit();
            output.Flush();
            return limited ? 1 : EngineHost.ExitCode;
        }

        private static void RunInitializers()
        {
            // Only assemblies whose files match this pattern in the base directory are loaded and
            // searched, sorted by ordinal name, so within a phase their methods run in that order;
            // the Unity player calls these methods in the game's loaded assemblies without such a
            // file filter.
            var assemblies = Directory.GetFiles(AppContext.BaseDirectory, "CyleMex.*.dll")
                .Select(path => Assembly.Load(AssemblyName.GetAssemblyName(path)))
                .OrderBy(a => a.GetName().Name, StringComparer.Ordinal).ToList();
            var methods = new List<(RuntimeInitializeLoadType phase, MethodInfo method)>();
            foreach (Assembly asm in assemblies)
                foreach (Type type in LoadableTypes(asm))
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) methods.Add((attr.loadType, m));
                    }
            foreach (RuntimeInitializeLoadType phase in Phases)
                foreach (var (_, m) in methods.Where(x => x.phase == phase))
                {
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException ?? e); }
                }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private static bool Done => EngineHost.QuitRequested || frames >= FrameLimit;

        private static void Frame()
        {
            if (pacing)
            {
                double due = pacedFrames * FrameSeconds, now = clock.Elapsed.TotalSeconds;
                if (due > now) Thread.Sleep(TimeSpan.FromSeconds(due - now));
                else if (now - due > 0.25)
                {
                    clock = Stopwatch.StartNew();
                    pacedFrames = 0;
                }
            }
            TextScreen.BeforeFrame();
            EngineHost.Frame();
            frames++;
            pacedFrames++;
        }

        private static void RunFrames(int n)
        {
            for (int i = 0; i < n && !Done; i++) Frame();
        }

        private static void RunScripted(TextReader input, TextWriter output)
        {
            string line;
            while (!Done && (line = input.ReadLine()) != null) Execute(line, output);
            while (!Done) Frame();
        }

        private static void RunInteractive(TextReader input, TextWriter output)
        {
            var lines = new ConcurrentQueue<string>();
            var reader = new Thread(() =>
            {
                string l;
                while ((l = input.ReadLine()) != null) lines.Enqueue(l);
            }) { IsBackground = true };
            reader.Start();
            while (!Done)
            {
                while (!Done && lines.TryDequeue(out string line)) Execute(line, output);
                if (!Done) Frame();
            }
        }

        private static void Execute(string line, TextWriter output)
        {
            line = line.Trim();
            if (line.Length == 0) return;
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string error = null;
            switch (cmd)
            {
                case "frames":
                    if (int.TryParse(rest, out int n) && n >= 0) RunFrames(n);
                    else error = "frames takes a count: frames N";
                    break;
                case "screen":
                    TextScreen.Print(output);
                    break;
                case "click":
                    error = TextScreen.Click(rest);
                    break;
                case "type":
                    int sp2 = rest.IndexOf(' ');
                    error = sp2 < 0 ? TextScreen.Type(rest, "") : TextScreen.Type(rest.Substring(0, sp2), rest.Substring(sp2 + 1));
                    break;
                case "point":
                    error = TextScreen.Point(rest);
                    break;
                case "drag":
                    int sp3 = rest.LastIndexOf(' ');
                    error = sp3 < 0 ? "drag takes two objects: drag NAME ONTO" : TextScreen.Drag(rest.Substring(0, sp3).Trim(), rest.Substring(sp3 + 1));
                    break;
                case "set":
                    int sp4 = rest.LastIndexOf(' ');
                    error = sp4 < 0 ? "set takes a slider and a value: set NAME VALUE" : TextScreen.Set(rest.Substring(0, sp4).Trim(), rest.Substring(sp4 + 1));
                    break;
                case "key":
                    error = TextScreen.Hold(rest, 1);
                    break;
                case "hold":
                    int sp5 = rest.LastIndexOf(' ');
                    error = sp5 < 0 || !int.TryParse(rest.Substring(sp5 + 1), out int held) || held < 1
                        ? "hold takes a key and a count: hold KEY N" : TextScreen.Hold(rest.Substring(0, sp5).Trim(), held);
                    break;
                case "quit":
                    Application.Quit(0);
                    break;
                default:
                    error = "unknown command '" + cmd + "' (frames N, screen, point X Y, point NAME, click NAME, drag NAME ONTO, "
                        + "type NAME TEXT, set NAME VALUE, key KEY, hold KEY N, quit)";
                    break;
            }
            if (error != null) output.WriteLine("error: " + error);
            output.Flush();
        }
    }
}
