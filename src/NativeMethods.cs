/*
 * Declares the user32 and kernel32 entry points the program calls, and offers Read and Write to
 * snapshot and restore five system values as an int array. Read returns them in the order Write
 * indexes them, so the output of one can be passed to the other. Write sends each value with the
 * SEND flag, while Read passes 0.
 */
using System;
using System.Runtime.InteropServices;

namespace RendaRio
{
    // Native constants and p/invoke
    internal static class NativeMethods
    {
        /// <summary>
        /// This is the last argument of every SystemParametersInfo call in Write.
        /// </summary>
        private const uint SEND = 2;
        /// <summary>
        /// Three overloads let the fourth argument be an int by reference, an int array, or a raw
        /// value carried in an IntPtr.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool SystemParametersInfo(uint a, uint u, ref int v, uint f);
        [DllImport("user32.dll")] public static extern bool SystemParametersInfo(uint a, uint u, int[] v, uint f);
        [DllImport("user32.dll")] public static extern bool SystemParametersInfo(uint a, uint u, IntPtr v, uint f);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] public static extern IntPtr SetWinEventHook(uint a, uint b, IntPtr m, WinEventProc f, uint pid, uint tid, uint flags);
        [DllImport("kernel32.dll")] public static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(IntPtr h, uint a);

        /// <summary>
        /// A delegate passed to SetWinEventHook must stay referenced by managed code for as long as
        /// the hook is active, or the garbage collector can free it.
        /// </summary>
        public delegate void WinEventProc(IntPtr hook, uint ev, IntPtr hwnd, int obj, int child, uint thread, uint time);

        public static int[] Read()
        {
            // Speed and wheel start at 10 and 3; these values are returned unchanged if the calls
            // do not write them.
            int speed = 10; int wheel = 3; int[] curve = new int[3];
            SystemParametersInfo(0x0070, 0, ref speed, 0);
            SystemParametersInfo(0x0003, 0, curve, 0);
            SystemParametersInfo(0x0068, 0, ref wheel, 0);
            // The layout is speed, three curve entries, wheel; Write reads indices 0 to 4 in this
            // same order.
            return new int[] { speed, curve[0], curve[1], curve[2], wheel };
        }
        public static void Write(int[] s)
        {
            // Speed travels as the value inside the IntPtr, not as a pointer, and is clamped
            // first: 25 becomes 20, and 0 becomes 1.
            SystemParametersInfo(0x0071, 0, new IntPtr(Logic.Clamp(s[0], 1, 20)), SEND);
            // The array s needs at least five elements, or indexing throws.
            SystemParametersInfo(0x0004, 0, new int[] { s[1], s[2], s[3] }, SEND);
            // The wheel value goes in the second argument; a wheel value of -1 becomes 4294967295
            // after the unchecked cast to uint.
            SystemParametersInfo(0x0069, (uint)s[4], IntPtr.Zero, SEND);
        }
    }
}
