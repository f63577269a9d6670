using System;
using System.IO;
using System.Threading;
using MoonSharp.Interpreter;
using CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.Game {
    /// <summary>
    /// Reads the game's content off the main thread, in the order it is needed.
    ///
    /// First the per directory layout out of Data/, then the Presentation database, then the Shell database
    /// with the menus, and last the Play database. Each stage is published as it is reached, so the first menu
    /// can open once the files are there and the lobby once the menus are.
    ///
    /// The databases are built from the worker's own copy of the layout, which is why Run carries the Source
    /// and LoadBase takes it instead of reading any file again.
    /// </summary>
    public static class ContentPreload {
        /// <summary>Where the run is. The order is the order it is reached.</summary>
        public enum Step {
            /// <summary>Reading the per directory layout out of Data/.</summary>
            ReadingFiles,
            /// <summary>Building the Presentation database.</summary>
            Presentation,
            /// <summary>The lobby, the control reference and the options: the rest of the opening menu.</summary>
            Menus,
            /// <summary>The rest of the content: the Play database.</summary>
            Play,
            /// <summary>
            /// Only the worker writes this, and last of all. Ended, LobbyReady and PlayReady all
            /// read it.
            /// </summary>
            Done,
        }

        /// <summary>The run, while one is going.</summary>
        public static Run? Current { get; private set; }

        /// <summary>Starts the read before the splash screen shows, so the reading runs while it does: the first menu can open as soon as the files are there, and the lobby the moment the rest has come.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        static void Begin() {
            // Cleared first, in case a run from an earlier session is still held here.
            Current = null;
            // A failure here, or when the thread is started, leaves Current null, so there is no
            // preload.
            string data;
            try {
                data = Path.Combine(Application.streamingAssetsPath, "Data");
                // Registered before the worker starts: the databases read them.
                LuaTypes.RegisterOnce();
                // Registered on the main thread before the worker exists, so no database load can
                // happen before registration.
                UserData.RegisterType<GameLua>(InteropAccessMode.Default);
            } catch (Exception x) { Debug.LogWarning("[Startup] No content preload: " + x.Message); return; }
            // A 16 MB stack: the Play database parses deeply nested tables, and the parser recurses per nesting level.
            Run run = new Run(data);
            // A background thread, so a read still going does not keep the process alive on quit.
            run.Worker = new Thread(() => Load(run), 16 * 1024 * 1024) { IsBackground = true, Name = "NQ content preload" };
            try { run.Worker.Start(); }
            catch (Exception x) { Debug.LogWarning("[Startup] No content preload: " + x.Message); return; }
            // Only set once the worker is really running, so a Run that can be seen always has a
            // worker.
            Current = run;
        }

        /// <summary>
        /// Each field is filled in before Reached moves to the next step. The volatile write makes
        /// the finished field visible to any thread that sees the new step.
        /// </summary>
        static void Load(Run run) {
            try {
                run.Base = ContentSources.LoadBase(run.DataRoot);
                run.FilesAtMs = StartupClock.NowMs;
                run.Reached(Step.Presentation);
                run.Presentation = ContentDatabase.Load(new ContentLoadOptions { Source = run.Base, Mode = ContentLoadMode.Presentation });
                run.PresentationAtMs = StartupClock.NowMs;
                run.Reached(Step.Menus);
                run.Shell = ContentDatabase.Load(new ContentLoadOptions { Source = run.Base, IncludeMenus = true, MenusOnly = true });
                run.MenusAtMs = StartupClock.NowMs;
                run.Reached(Step.Play);
                // PlayProgress gets filled while this runs; the main thread can read it to show
                // progress.
                run.Play = ContentDatabase.Load(new ContentLoadOptions { Source = run.Base, Progress = run.PlayProgress });
                run.PlayAtMs = StartupClock.NowMs;
                run.Reached(Step.Done);
                Debug.Log($"[Startup] preload (worker): Data/ read at {run.FilesAtMs:0} ms, Presentation database at {run.PresentationAtMs:0}, menus at {run.MenusAtMs:0}, play database at {run.PlayAtMs:0} ({run.PlayProgress.Done} Lua files)");
            } catch (Exception x) {
                // Error is volatile and checked by Ended and LobbyReady, so a failure releases
                // anyone waiting on the stages. Current stays at the stage where it stopped, for
                // the log.
                run.Error = x.Message;
                Debug.LogWarning($"[Startup] The content preload stopped at {run.Current}: {x}");
            }
        }

        /// <summary>
        /// One preload. GameRoot reads the fields only once Current.Ended, which is the volatile write at the end
        /// of Load: a thread join must not be the one that publishes them.
        /// </summary>
        public sealed class Run {
            int step;
            public readonly string DataRoot;
            public MemorySource? Base;
            public ContentDatabase? Presentation;
            public ContentDatabase? Shell;
            public ContentDatabase? Play;
            public readonly ContentLoadProgress PlayProgress = new ContentLoadProgress();
            public volatile string? Error;
            public double FilesAtMs, PresentationAtMs, MenusAtMs, PlayAtMs;
            /// <summary>The worker, so the main thread can join on it instead of waiting for it the slow way.</summary>
            internal Thread? Worker;

            public Run(string dataRoot) => DataRoot = dataRoot;
            public Step Current => (Step)Volatile.Read(ref step);
            public bool Ended => Current == Step.Done || Error != null;
            /// <summary>Everything the lobby screen reads: the Shell database with its menus.</summary>
            public bool LobbyReady => Current >= Step.Play || Error != null;
            public bool PlayReady => Current == Step.Done;

            internal void Reached(Step s) => Volatile.Write(ref step, (int)s);
            /// <summary>
            /// Returns straight away if there is no worker.
            /// </summary>
            public void Wait() => Worker?.Join();
        }
    }
}
