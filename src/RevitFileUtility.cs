/*
 * Reads the four-digit Revit release year from a file without Revit, by opening it as an OLE
 * compound document through ole32's StgOpenStorageEx and reading its BasicFileInfo stream.
 * GetRevitFileVersion opens the storage and then the stream, and reads up to 4096 bytes. It skips
 * the leading fields, decodes one length-prefixed UTF-16 string and passes it to
 * ExtractMajorVersion. Any failure along the way ends in "Unknown".
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;

namespace RevitConverter
{
    public static class RevitFileUtility
    {
        /// <summary>
        /// Standard structured storage values: the document file format, plus access and sharing
        /// bits that are combined into grfMode.
        /// </summary>
        private const int STGFMT_DOCFILE = 5;
        private const int STGM_READ = 0x0;
        private const int STGM_SHARE_EXCLUSIVE = 0x10;
        private const int STGM_SHARE_DENY_NONE = 0x40;
        private const int STGM_DIRECT_SWMR = 0x400000;

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        public static extern uint StgOpenStorageEx(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
            [In] int grfMode,
            [In] int stgfmt,
            [In] uint grfAttrs,
            [In] IntPtr pStgOptions,
            [In] IntPtr reserved2,
            [In] ref Guid riid,
            [Out] [MarshalAs(UnmanagedType.IUnknown)]
            out object ppObjectOpen);

        public static unsafe string GetRevitFileVersion(string filename)
        {
            var IID_IStorage = new Guid("0000000B-0000-0000-C000-000000000046");
            // STGM_READ is zero, so this opens the storage read-only in direct single-writer
            // multi-reader mode without denying access to other openers.
            var flags = STGM_DIRECT_SWMR | STGM_SHARE_DENY_NONE;
            try
            {
                var res = StgOpenStorageEx(filename, flags, STGFMT_DOCFILE, 0, IntPtr.Zero, IntPtr.Zero, ref IID_IStorage, out var stgRaw);
                // A non-zero HRESULT, or an object that is not an IStorage, throws; the catch
                // below turns that into "Unknown".
                if (res != 0 || !(stgRaw is IStorage stg)) throw new RevitFileOpenFailedException();

                IStream str = null;
                flags = STGM_READ | STGM_SHARE_EXCLUSIVE;
                stg.OpenStream("BasicFileInfo", IntPtr.Zero, (uint)flags, 0, out str);
                // A null stream skips parsing; the storage is released and the method returns
                // "Unknown".
                if (str != null)
                {
                    var count = 0;
                    // Read stores the number of bytes read through this pointer into count, which
                    // is why the method is unsafe.
                    var ptr = new IntPtr(&count);
                    const int sizeBuf = 4096;
                    var buf = new byte[sizeBuf];

                    using (var reader = new BinaryReader(new MemoryStream(buf)))
                    {
                        // Only one read of at most 4096 bytes is made, so the version string must
                        // lie near the start of the stream.
                        str.Read(buf,
                            sizeBuf // size of the buffer
                            , ptr); // number of bytes read
                        if (count > 0)
                        {
                            reader.ReadInt32(); // get the 4 byte block and 2 chars we don't need
                            reader.ReadBoolean();
                            reader.ReadByte();
                            // Each prefix gives a length in UTF-16 characters, so twice that many
                            // bytes are skipped.
                            reader.ReadBytes(2 * reader.ReadInt32()); // skip length prefixed string
                            reader.ReadBytes(2 * reader.ReadInt32()); // skip length prefixed string
                            // The third string is decoded as UTF-16; for example, a decoded "Build
                            // 2021 x64" yields "2021".
                            var buildVersion =
                                ExtractMajorVersion(
                                    new string(Encoding.Unicode.GetChars(reader.ReadBytes(2 * reader.ReadInt32()))));
                            // With no four-digit run the match value is empty; the throw is caught
                            // below and the method returns "Unknown".
                            if (string.IsNullOrEmpty(buildVersion)) throw new InvalidRevitFileException();
                            Marshal.ReleaseComObject(str);
                            Marshal.ReleaseComObject(stg);
                            Marshal.ReleaseComObject(stgRaw);
                            return buildVersion;
                        }
                    }

                    Marshal.ReleaseComObject(str);
                }

                Marshal.ReleaseComObject(stg);
                Marshal.ReleaseComObject(stgRaw);
            }
            catch
            {
                // ignored
            }

            // Reached after a failed open, a null stream, a read of zero bytes or any exception.
            return "Unknown";
        }

        // extract Revit version from full name
        private static string ExtractMajorVersion(string buildVersion)
        {
            // The first run of four digits wins, so "20215" gives "2021".
            var pattern = new Regex(@"\d{4}"); // do not include - and _ because they are sometimes used for accelerated build year tag
            return pattern.Match(buildVersion).Value;
        }
    }
}
