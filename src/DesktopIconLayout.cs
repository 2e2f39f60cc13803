using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace SyviDor
{
    /// <summary>
    /// Keeps the desktop icons where they were while a bar changes the work area, because Explorer
    /// may rearrange them then. The desktop is a list view in Explorer's process, so its items are
    /// read through memory allocated there.
    /// </summary>
    internal static class DesktopIconLayout
    {
        private const int MaximumTextLength = 260;

        public static DesktopIconLayoutSnapshot Capture()
        {
            DesktopIconLayoutSnapshot snapshot = new DesktopIconLayoutSnapshot();
            try
            {
                foreach (KeyValuePair<string, Point> icon in ReadIcons(FindDesktopListView()))
                {
                    // Icons that share a name cannot be told apart, so the first one's place is kept.
                    if (!snapshot.Positions.ContainsKey(icon.Key))
                        snapshot.Positions.Add(icon.Key, icon.Value);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Capturing the desktop icon layout", ex);
            }
            return snapshot;
        }

        public static void Restore(DesktopIconLayoutSnapshot snapshot)
        {
            if (snapshot == null || snapshot.IsEmpty)
                return;

            try
            {
                IntPtr listView = FindDesktopListView();
                List<KeyValuePair<string, Point>> icons = ReadIcons(listView);
                for (int i = 0; i < icons.Count; i++)
                {
                    Point saved;
                    // Only icons that moved are touched, so an unchanged desktop is left alone.
                    if (snapshot.Positions.TryGetValue(icons[i].Key, out saved) && saved != icons[i].Value)
                        NativeMethods.SendMessage(listView, NativeMethods.LVM_SETITEMPOSITION, (IntPtr)i, (IntPtr)((saved.Y << 16) | (saved.X & 0xFFFF)));
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Restoring the desktop icon layout", ex);
            }
        }

        /// <summary>
        /// The desktop's list view sits in SHELLDLL_DefView, under Progman, or under a WorkerW once
        /// a wallpaper slideshow has moved it there. Zero when there is no Explorer desktop.
        /// </summary>
        private static IntPtr FindDesktopListView()
        {
            IntPtr progman = NativeMethods.FindWindow("Progman", null);
            IntPtr defaultView = progman == IntPtr.Zero ? IntPtr.Zero : NativeMethods.FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
            IntPtr worker = IntPtr.Zero;
            while (defaultView == IntPtr.Zero && (worker = NativeMethods.FindWindowEx(IntPtr.Zero, worker, "WorkerW", null)) != IntPtr.Zero)
                defaultView = NativeMethods.FindWindowEx(worker, IntPtr.Zero, "SHELLDLL_DefView", null);
            return defaultView == IntPtr.Zero ? IntPtr.Zero : NativeMethods.FindWindowEx(defaultView, IntPtr.Zero, "SysListView32", null);
        }

        /// <summary>
        /// Each icon's text and position, in list view order.
        /// </summary>
        private static List<KeyValuePair<string, Point>> ReadIcons(IntPtr listView)
        {
            List<KeyValuePair<string, Point>> icons = new List<KeyValuePair<string, Point>>();
            if (listView == IntPtr.Zero)
                return icons;

            uint processId;
            NativeMethods.GetWindowThreadProcessId(listView, out processId);
            IntPtr process = NativeMethods.OpenProcess(NativeMethods.PROCESS_VM_OPERATION | NativeMethods.PROCESS_VM_READ | NativeMethods.PROCESS_VM_WRITE, false, processId);
            if (process == IntPtr.Zero)
                throw new InvalidOperationException("Explorer's process could not be opened (error " + Marshal.GetLastWin32Error() + ").");

            int itemSize = Marshal.SizeOf(typeof(NativeMethods.LVITEM));
            int textBytes = MaximumTextLength * 2;
            IntPtr remote = IntPtr.Zero;
            IntPtr local = Marshal.AllocHGlobal(itemSize);
            try
            {
                remote = NativeMethods.VirtualAllocEx(process, IntPtr.Zero, (UIntPtr)(uint)(itemSize + textBytes), NativeMethods.MEM_COMMIT | NativeMethods.MEM_RESERVE, NativeMethods.PAGE_READWRITE);
                if (remote == IntPtr.Zero)
                    throw new InvalidOperationException("Memory in Explorer's process could not be allocated (error " + Marshal.GetLastWin32Error() + ").");

                IntPtr remoteText = new IntPtr(remote.ToInt64() + itemSize);
                int count = NativeMethods.SendMessage(listView, NativeMethods.LVM_GETITEMCOUNT, IntPtr.Zero, IntPtr.Zero).ToInt32();
                byte[] pointBuffer = new byte[8];
                byte[] textBuffer = new byte[textBytes];
                UIntPtr transferred;
                for (int i = 0; i < count; i++)
                {
                    NativeMethods.SendMessage(listView, NativeMethods.LVM_GETITEMPOSITION, (IntPtr)i, remote);
                    NativeMethods.ReadProcessMemory(process, remote, pointBuffer, (UIntPtr)(uint)pointBuffer.Length, out transferred);
                    Point position = new Point(BitConverter.ToInt32(pointBuffer, 0), BitConverter.ToInt32(pointBuffer, 4));

                    NativeMethods.LVITEM item = new NativeMethods.LVITEM { iSubItem = 0, pszText = remoteText, cchTextMax = MaximumTextLength };
                    Marshal.StructureToPtr(item, local, false);
                    NativeMethods.WriteProcessMemory(process, remote, local, (UIntPtr)(uint)itemSize, out transferred);
                    int length = NativeMethods.SendMessage(listView, NativeMethods.LVM_GETITEMTEXTW, (IntPtr)i, remote).ToInt32();
                    NativeMethods.ReadProcessMemory(process, remoteText, textBuffer, (UIntPtr)(uint)textBuffer.Length, out transferred);
                    string text = Encoding.Unicode.GetString(textBuffer, 0, Math.Max(0, Math.Min(length, MaximumTextLength)) * 2);

                    icons.Add(new KeyValuePair<string, Point>(text, position));
                }
            }
            finally
            {
                if (remote != IntPtr.Zero)
                    NativeMethods.VirtualFreeEx(process, remote, UIntPtr.Zero, NativeMethods.MEM_RELEASE);
                Marshal.FreeHGlobal(local);
                NativeMethods.CloseHandle(process);
            }
            return icons;
        }
    }

    /// <summary>
    /// The desktop icons' positions, keyed by their text.
    /// </summary>
    internal sealed class DesktopIconLayoutSnapshot
    {
        public readonly Dictionary<string, Point> Positions = new Dictionary<string, Point>();

        public bool IsEmpty
        {
            get { return Positions.Count == 0; }
        }
    }
}
