/*
 * Creates a Windows shell link COM object, sets its target path through IShellLinkW and writes it
 * to a .lnk file through IPersistFile on the same object. Each instance creates its own COM object
 * and holds it until Dispose releases it. TargetPath has to be set before Save for the written
 * link to carry a target. After Dispose, _link is null, so setting TargetPath or calling Save then
 * throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace SollaTia.Native
{
    /// <summary>
    /// A shell shortcut (.lnk) written through the Windows shell's ShellLink COM object.
    /// </summary>
    public sealed class ShellLink : IDisposable
    {
        /// <summary>
        /// Coclass for the shell link CLSID; the runtime supplies the COM object, which is why the
        /// class body stays empty.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class CShellLink
        {
        }

        /// <summary>
        /// The methods before SetPath are declared only to keep the COM vtable order.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            /// <summary>
            /// COM calls go by vtable slot, not by name, so adding, removing or reordering a member
            /// above SetPath would call a different native method.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, int flags);
            void GetIDList(out IntPtr idList);
            void SetIDList(IntPtr idList);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int showCmd);
            void SetShowCmd(int showCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxPath, out int icon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, int reserved);
            void Resolve(IntPtr hwnd, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>
        /// The cast queries the new COM object for IShellLinkW.
        /// </summary>
        private IShellLinkW _link = (IShellLinkW)new CShellLink();
        private string _targetPath;

        public string TargetPath
        {
            get => _targetPath;
            set
            {
                // The path is also cached so the getter never has to call back into COM.
                _targetPath = value;
                _link.SetPath(value);
            }
        }

        /// <summary>
        /// The COM object is reached through IPersistFile for saving; true makes linkPath the
        /// object's current file once the save is done.
        /// </summary>
        public void Save(string linkPath) => ((IPersistFile)_link).Save(linkPath, true);

        public void Dispose()
        {
            if (_link != null)
            {
                // Releasing and then nulling the field turns a second Dispose into a no-op.
                Marshal.ReleaseComObject(_link);
                _link = null;
            }
        }
    }
}
