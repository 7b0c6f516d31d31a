/*
 * Declares the shell32 functions, structures and flag values that derived classes use for two
 * jobs: querying a file's display name and type name through SHGetFileInfoW, and running shell
 * file operations such as delete through SHFileOperationW. Every member is protected, so only
 * subclasses can reach these declarations.
 */
using System;
using System.Runtime.InteropServices;

namespace Library.IO {
    /// <summary>
    /// File と Folder の基底クラス(shell32 の宣言)
    /// </summary>
    public class Base {
        /// <summary>
        /// Sequential layout with the Unicode char set must match the native wide-character
        /// structure. The fixed sizes set the inline buffers that the name strings are marshalled
        /// from.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct SHFILEINFO {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// These are bit flags, so they can be OR'd to ask for both names in one call.
        /// </summary>
        [Flags]
        protected enum SHGFI : uint {
            SHGFI_DISPLAYNAME = 0x000000200,
            SHGFI_TYPENAME = 0x000000400,
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHGetFileInfoW")]
        protected static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, SHGFI uFlags);

        [Flags]
        protected enum FOFlags : ushort {
            FOF_SILENT = 0x0004,
            FOF_NOCONFIRMATION = 0x0010,
            FOF_ALLOWUNDO = 0x0040,
            FOF_FILESONLY = 0x0080,
            FOF_NOCONFIRMMKDIR = 0x0200,
            FOF_NOERRORUI = 0x0400,
        }

        protected enum FOFunc : uint {
            FO_DELETE = 0x0003,
        }

        /// <summary>
        /// This structure is passed by reference to the native call, so its field order must not
        /// change. fAnyOperationsAborted is marshalled as a 4-byte BOOL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct SHFILEOPSTRUCT {
            public IntPtr hwnd;
            public FOFunc wFunc;
            public string pFrom;
            public string pTo;
            public FOFlags fFlags;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        /// <summary>
        /// Returns the shell's result code. Because the structure is passed by ref, the native side
        /// can write fAnyOperationsAborted back into it.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
        protected static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);
    }
}
