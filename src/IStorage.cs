using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RevitConverter
{
    // The head of OLE's IStorage, as far as RevitFileUtility uses it: .NET Framework declares IStream but not IStorage
    [ComImport]
    [Guid("0000000B-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStorage
    {
        void CreateStream(
            [MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
            uint grfMode,
            uint reserved1,
            uint reserved2,
            out IStream ppstm);

        void OpenStream(
            [MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
            IntPtr reserved1,
            uint grfMode,
            uint reserved2,
            out IStream ppstm);
    }
}
