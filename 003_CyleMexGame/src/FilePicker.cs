using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;

namespace CyleMex.Game
{
    /// <summary>Standalone Windows builds don't have a file dialog: <c>OpenFilePanel</c> is editor
    /// only. This opens the native Windows "Open File" dialog on a plain thread
    /// and hands the path back to Unity's main thread, where everything else runs. With no native
    /// dialog available (other platforms) it returns null: the caller keeps typing
    /// a file name.</summary>
    public static class FilePicker
    {
        /// <summary>Title, folder, filter ("Label\0pattern\0...\0\0": OPENFILENAME asks for exactly
        /// that, and "\0\0" is how it's terminated, so spell it out), the filter's default extension, and
        /// the callback, run on the main thread with the path of the png picked, or null for cancel.
        /// Open-flavoured on purpose: only *Save has an overwrite prompt, so the "save" version of this
        /// could hand back a file the user never confirmed overwriting.</summary>
        public static void PickPng(string title, string folder, Action<string> done)
        {
            PickFile(title, folder, "PNG pictures (*.png)\0*.png\0All files (*.*)\0*.*\0\0", "png", done);
        }

        /// <summary>A native Open dialog for any file type, for the model browser's Load button.</summary>
        public const string ModelFilter = "3D models (*.obj, *.json)\0*.obj;*.json\0All files (*.*)\0*.*\0\0";

        public static void PickFile(string title, string folder, string filter,
                                    string defaultExtension, Action<string> done)
        {
            // The guard and the claim happen in one step, so two quick calls can't both open a
            // dialog; a refused call still gets its callback, with null, at once rather than on
            // the next Poll.
            if (!Available || Interlocked.CompareExchange(ref open, 1, 0) != 0) {
                done?.Invoke(null);
                return;
            }

            // Picked here on the calling thread, since the dialog thread has no active window of
            // its own; if the lookup throws, the dialog simply opens unowned.
            IntPtr owner = IntPtr.Zero;
            try { owner = GetActiveWindow(); } catch (Exception) { }

            var thread = new Thread(() =>
            {
                string picked = null;
                try {
                    // GetOpenFileName wants COM initialised as single-threaded on the thread that
                    // shows it; the thread is new, so it is initialised here and undone in
                    // finally.
                    CoInitializeEx(IntPtr.Zero, CoinitApartmentThreaded);
                    picked = Show(title, folder, owner, filter, defaultExtension);
                } catch (Exception e) {
                    Debug.LogWarning("[Creator] The Open dialog failed: " + e.Message);
                } finally {
                    try { CoUninitialize(); } catch (Exception) { }
                    // The answer is always queued, even after an exception, so every call reaches
                    // its callback once, on the main thread during Poll. The flag is cleared only
                    // after queueing, so a new dialog can't begin before this answer is in the
                    // queue.
                    Answers.Enqueue((done, picked));
                    Volatile.Write(ref open, 0);
                }
            }) { IsBackground = true, Name = "Creator file dialog" };
            thread.Start();
        }

        /// <summary>Runs the main-thread callback for each dialog that has answered. Call every frame;
        /// nothing else touches the queue, so a frame that skips the call just waits its turn.</summary>
        public static void Poll()
        {
            // Drains every answer that is waiting, so answers queued between frames run together
            // in the order they came.
            while (Answers.TryDequeue(out var answer)) { answer.Done?.Invoke(answer.Picked); }
        }

        /// <summary>For the test only: finds a Windows dialog box belonging to this process (there's at
        /// most one: the standalone Open dialog is a modal window) and asks it to close, i.e. the user
        /// pressing Cancel. Window class "#32770" is how a native dialog box identifies itself; matching
        /// on owner PID keeps it off any other app's window and any other dialog.</summary>
        public static bool CancelForTest()
        {
            if (!Available) { return false; }
            bool found = false;
            var me = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            // Returning false stops the enumeration at the first match, so at most one dialog
            // receives the close message.
            EnumWindows((hwnd, _) =>
            {
                GetWindowThreadProcessId(hwnd, out uint pid);
                if (pid != me) { return true; }
                var name = new StringBuilder(64);
                GetClassName(hwnd, name, name.Capacity);
                if (name.ToString() != "#32770") { return true; }
                // Posted, not sent: the dialog's own thread handles the close, and this call
                // doesn't wait on it.
                PostMessage(hwnd, WmClose, IntPtr.Zero, IntPtr.Zero);
                found = true;
                return false;
            }, IntPtr.Zero);
            return found;
        }

        public static bool Available => Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;

        /// <summary>A dialog is up.</summary>
        public static bool IsOpen => Volatile.Read(ref open) != 0;

        private static readonly ConcurrentQueue<(Action<string> Done, string Picked)> Answers = new ConcurrentQueue<(Action<string>, string)>();
        private static int open;

        private const uint CoinitApartmentThreaded = 0x2;
        private const int OfnExplorer = 0x80000, OfnFileMustExist = 0x1000, OfnPathMustExist = 0x800, OfnNoChangeDir = 0x8, OfnHideReadOnly = 0x4;
        private const uint WmClose = 0x0010;
        
        [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetOpenFileName([In, Out] OpenFileName ofn);
        [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("ole32.dll")] private static extern int CoInitializeEx(IntPtr reserved, uint coInit);
        [DllImport("ole32.dll")] private static extern void CoUninitialize();

        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
        private const int PathChars = 2048;

        private static string Show(string title, string folder, IntPtr owner, string filter, string defaultExtension)
        {
            // 2048 UTF-16 characters, two bytes each, is 4096 bytes; maxFile gives the dialog the
            // same count in characters.
            IntPtr buffer = Marshal.AllocHGlobal(PathChars * 2);
            try {
                // Cleared so the buffer begins with an empty string; otherwise the dialog would
                // read leftover memory as the starting file name.
                Marshal.Copy(new byte[PathChars * 2], 0, buffer, PathChars * 2);
                var ofn = new OpenFileName {
                    dlgOwner = owner,
                    filter = filter,
                    filterIndex = 1,
                    file = buffer,
                    maxFile = PathChars,
                    initialDir = folder,
                    title = title,
                    flags = OfnExplorer | OfnFileMustExist | OfnPathMustExist | OfnNoChangeDir | OfnHideReadOnly,
                    defExt = defaultExtension
                };
                // Must be set after construction, because the dialog checks the struct size it is
                // given.
                ofn.structSize = Marshal.SizeOf(ofn);
                // On success the picked path sits in the buffer as a null-terminated string;
                // cancel or failure gives null.
                return GetOpenFileName(ofn) ? Marshal.PtrToStringUni(buffer) : null;
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// The fields follow OPENFILENAMEW in the exact native order; moving, adding or removing
        /// one shifts every later field and breaks the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class OpenFileName
        {
            public int structSize;
            public IntPtr dlgOwner = IntPtr.Zero;
            public IntPtr instance = IntPtr.Zero;
            public string filter;
            public string customFilter;
            public int maxCustFilter;
            public int filterIndex;
            public IntPtr file = IntPtr.Zero;
            public int maxFile;
            public string fileTitle;
            public int maxFileTitle;
            public string initialDir;
            public string title;
            public int flags;
            public short fileOffset;
            public short fileExtension;
            public string defExt;
            public IntPtr custData = IntPtr.Zero;
            public IntPtr hook = IntPtr.Zero;
            public string templateName;
            public IntPtr reservedPtr = IntPtr.Zero;
            public int reservedInt;
            public int flagsEx;
        }
    }
}
