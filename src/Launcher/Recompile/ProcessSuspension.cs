/*
 * Freezes and thaws a process and all its descendants as one unit. Tree reads every parent-child
 * link once through ChildrenByParent, using a Toolhelp snapshot on Windows or /proc stat files on
 * Linux, and walks down from the root into a list that starts with the root. Suspend signals that
 * list in order, while Resume signals it reversed so the root runs again last. An exited root, an
 * unreadable entry or a vanished pid shrinks the set or is skipped rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Peldelix.Launcher.Recompile;

// Pauses and resumes a running recompile without ending it.
//
// A recompile is not one process: the generator spawns tools, and those spawn the compiler.
// Suspending the whole tree stops every one of them where it stands, so resuming later carries
// on from the same place.
internal static class ProcessSuspension {
    /// <summary>
    /// Signal numbers passed to kill; these are used only on the Linux branch.
    /// </summary>
    private const int SIGCONT = 18;
    private const int SIGSTOP = 19;
    /// <summary>
    /// OpenProcess must request this access right for NtSuspendProcess and NtResumeProcess to
    /// accept the handle.
    /// </summary>
    private const uint PROCESS_SUSPEND_RESUME = 0x0800;
    private const uint TH32CS_SNAPPROCESS = 0x00000002;

    [DllImport("libc", SetLastError = true)] private static extern int kill(int pid, int signal);
    [DllImport("ntdll.dll")] private static extern int NtSuspendProcess(IntPtr handle);
    [DllImport("ntdll.dll")] private static extern int NtResumeProcess(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

    // A single parent can have many direct children. Collect every parent link first, then walk
    // the real tree.
    private static Dictionary<int, List<int>> ChildrenByParent() {
        Dictionary<int, List<int>> map = new();

        if (OperatingSystem.IsWindows()) {
            IntPtr snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            // Zero or INVALID_HANDLE_VALUE (-1) means there is no snapshot. The map is then empty,
            // so Tree returns only the root.
            if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return map;
            try {
                // The API rejects the entry unless dwSize holds the struct size before the first
                // call.
                PROCESSENTRY32W entry = new() { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
                if (Process32FirstW(snapshot, ref entry)) {
                    Collect((int)entry.th32ParentProcessID, (int)entry.th32ProcessID);
                    while (Process32NextW(snapshot, ref entry)) {
                        Collect((int)entry.th32ParentProcessID, (int)entry.th32ProcessID);
                    }
                }
            } finally {
                CloseHandle(snapshot);
            }
            return map;
        }

        if (OperatingSystem.IsLinux()) {
            foreach (string dir in SafeEnumerate("/proc")) {
                // Only directories with numeric names are processes, so entries such as self are
                // skipped.
                if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
                try {
                    string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    // The command name sits in parentheses and may itself contain spaces or ')',
                    // so the fixed fields start after the last ')'. After it, rest[0] is the state
                    // and rest[1] is the parent pid.
                    int afterName = stat.LastIndexOf(')');
                    if (afterName < 0) continue;
                    string[] rest = stat.Substring(afterName + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (rest.Length > 1 && int.TryParse(rest[1], out int parent))
                        Collect(parent, pid);
                } catch (Exception) {
                }
            }
        }
        return map;

        void Collect(int parent, int child) {
            if (!map.TryGetValue(parent, out List<int>? kids)) {
                kids = new List<int>();
                map[parent] = kids;
            }
            kids.Add(child);
        }
    }

    private static IEnumerable<string> SafeEnumerate(string directory) {
        try { return Directory.EnumerateDirectories(directory); } catch (Exception) { return Array.Empty<string>(); }
    }

    public static void Suspend(Process process) {
        foreach (int pid in Tree(process)) Signal(pid, suspend: true);
    }

    public static void Resume(Process process) {
        List<int> ordered = Tree(process);
        // Reversed, that example list becomes 200, 400, 300, 100, so descendants continue before
        // the root does.
        ordered.Reverse();
        foreach (int pid in ordered) Signal(pid, suspend: false);
    }

    // Walks the snapshot from the root. A child that exited after the table was read is fine —
    // there is nothing left to freeze.
    private static List<int> Tree(Process process) {
        List<int> found = new();
        int root;
        // If the process has already exited, or HasExited or Id throws, the list is empty and no
        // pid is signalled.
        try { if (process.HasExited) return found; root = process.Id; } catch (Exception) { return found; }

        Dictionary<int, List<int>> children = ChildrenByParent();
        Stack<int> pending = new();
        pending.Push(root);
        while (pending.Count > 0) {
            int pid = pending.Pop();
            // The visited check keeps a pid from being listed twice, even if the parent links form
            // a loop.
            if (found.Contains(pid)) continue;
            // For example, take root 100 with children 200 and 300, and 400 under 300. The pops
            // run 100, 300, 400, 200, and that is the order Suspend uses.
            found.Add(pid);
            if (children.TryGetValue(pid, out List<int>? kids))
                foreach (int child in kids) pending.Push(child);
        }
        return found;
    }

    private static void Signal(int pid, bool suspend) {
        try {
            if (OperatingSystem.IsWindows()) {
                IntPtr handle = OpenProcess(PROCESS_SUSPEND_RESUME, false, pid);
                if (handle == IntPtr.Zero) return; // gone
                try {
                    if (suspend) NtSuspendProcess(handle);
                    else NtResumeProcess(handle);
                } finally {
                    CloseHandle(handle);
                }
                return;
            }
            // Nothing is sent on platforms other than Windows and Linux.
            if (OperatingSystem.IsLinux()) kill(pid, suspend ? SIGSTOP : SIGCONT);
        } catch (Exception) {
            // A pid that raced away is not an error for a best-effort freeze.
        }
    }

    /// <summary>
    /// Mirrors the Win32 PROCESSENTRY32W layout field for field. szExeFile holds 260 UTF-16
    /// characters, matching what Process32FirstW and Process32NextW fill in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W {
        public uint dwSize, cntUsage, th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);
}
