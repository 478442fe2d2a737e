/*
 * Declares the COM shell-link interface so managed code can build a shortcut object and set its
 * target, arguments, working directory, description and icon. The runtime calls these methods by
 * slot position in the native interface's method table. The members must therefore stay in exactly
 * this order, with no gaps: inserting, removing or reordering one makes every later call land on
 * the wrong native method.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MIVELIA.StandaloneInstaller
{
    /// <summary>
    /// The Guid must equal the native interface ID, because the runtime uses it to query the
    /// shell-link object. The InterfaceIsIUnknown option makes the slots begin right after the
    /// three IUnknown methods, with no IDispatch slots.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellLinkW
    {
        /// <summary>
        /// For each getter, cch is the buffer capacity in characters. It should match the
        /// StringBuilder's Capacity so native code never writes past the buffer.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, IntPtr data, int flags);
        void GetIDList(out IntPtr pidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int cch, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
        void Resolve(IntPtr hwnd, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
