/*
 * Reads a whole text file as GB2312 text through the Win32 file-mapping API instead of a stream.
 * GetFileContent opens the file and creates a read-only mapping. It then maps, copies and decodes
 * the file in consecutive views sized from the system allocation granularity, appending each
 * view's characters to one StringBuilder. On failure, the text gathered so far is returned, which
 * may be empty.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace SWAMIHelper2
{
    class ReadMap
    {
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;
        const int OPEN_EXISTING = 3;
        const int INVALID_HANDLE_VALUE = -1;
        const int FILE_ATTRIBUTE_NORMAL = 0x00000080;
        const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;
        const uint PAGE_READWRITE = 0X04;
        const int FILE_MAP_COPY = 0X01;
        const int FILE_MAP_WRITE = 0X02;
        const int FILE_MAP_READ = 0X04;
        /// <summary>
        /// Mirrors the Win32 SYSTEM_INFO layout for GetSystemInfo; only the allocation granularity
        /// is read below.
        /// </summary>
        internal struct SYSTEM_INFO
        {
            public uint dwOemId;
            public uint dwPageSize;
            public uint lpMinimumApplicationAddress;
            public uint lpMaximumApplicationAddress;
            public uint dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public uint dwProcessorLevel;
            public uint dwProcessorRevision;
        }
        [DllImport("kernel32.dll")]
        internal static extern IntPtr CreateFileMapping(
            IntPtr hFile,
            IntPtr lpFileMappingAttributes,
            uint flProtect,
            uint dwMaximumSizeHigh,
            uint dwMaximumSizeLow,
            string lpName);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr MapViewOfFile(
            IntPtr hFileMappingObject,
            uint dwDesiredAccess,
            uint dwFileOffsetHigh,
            uint dwFileOffsetLow,
            uint dwNumberOfBytesToMap);

        [DllImport("kernel32.dll")]
        internal static extern bool UnmapViewOfFile(
           [In]IntPtr lpBaseAddress);

        [DllImport("kernel32.dll")]
        internal static extern Boolean CloseHandle(IntPtr hObject);
        [DllImport("kernel32.dll")]
        internal static extern IntPtr CreateFile([MarshalAs(UnmanagedType.LPStr)]string lpFileName, uint dwDesiredAccess, System.IO.FileShare dwShareMode
   , IntPtr securityAttrs, System.IO.FileMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImportAttribute("kernel32.dll", EntryPoint = "GetFileSize", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern UInt32 GetFileSize(
            [InAttribute()] IntPtr hFile,
            [OutAttribute()] out UInt32 highSize);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// 获取文本文件的内容
        /// </summary>
        public static System.Text.StringBuilder GetFileContent(string path)
        {
            System.Text.StringBuilder fileContent = new System.Text.StringBuilder();
            IntPtr pFile = CreateFile(path, GENERIC_READ, FileShare.ReadWrite, IntPtr.Zero
                        , FileMode.Open, FILE_FLAG_SEQUENTIAL_SCAN | FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
            // When the file cannot be opened, there is no handle to close and an empty builder is
            // returned.
            if (INVALID_HANDLE_VALUE != (int)pFile)
            {
                // Maximum size 0 and 0 maps the whole current file. The mapping is created
                // read-only, matching the read access requested from CreateFile.
                IntPtr pMapFile = CreateFileMapping(
                    pFile
                    , IntPtr.Zero
                    , 0x02
                    , 0
                    , 0
                    , "~MappingTemp");
                if (pMapFile != IntPtr.Zero)
                {
                    SYSTEM_INFO stSysInfo = new SYSTEM_INFO();
                    GetSystemInfo(ref stSysInfo);
                    // View offsets passed to MapViewOfFile must be multiples of this granularity.
                    uint dwGran = stSysInfo.dwAllocationGranularity;
                    Decoder decoder = System.Text.Encoding.GetEncoding("gb2312").GetDecoder();


                    uint higSize = 0;

                    UInt32 fileSize = GetFileSize(pFile, out higSize);
                    fileSize = fileSize | higSize;
                    // The file handle can be closed once the mapping exists, since the mapping
                    // object keeps the file open until its own handle is closed.
                    CloseHandle(pFile);

                    uint offset = 0;
                    // Each view spans 1000 granularity units, so every later offset stays aligned;
                    // with a 65536-byte granularity a view covers 65,536,000 bytes.
                    uint iViewSize = 1000 * dwGran;
                    // A smaller file is mapped in one view of exactly its size; a 300-byte file
                    // gives one 300-byte view.
                    if (fileSize < 1000 * dwGran) iViewSize = fileSize;
                    // Each pass maps the next view at offset, copies it to managed memory and
                    // unmaps it, until every byte has been counted off.
                    while (fileSize != 0)
                    {
                        IntPtr pView = MapViewOfFile(
                            pMapFile
                            , FILE_MAP_READ
                            , 0, offset
                            , iViewSize);

                        if (pView == IntPtr.Zero)
                        {
                            // If a view fails to map, the text read so far is returned.
                            CloseHandle(pMapFile);
                            return fileContent;
                        }
                        else
                        {
                            // The view is copied out so the decoder works on managed memory and
                            // the view can be unmapped at once.
                            byte[] buffer = new byte[iViewSize];
                            Marshal.Copy(pView, buffer, 0, (int)iViewSize);
                            // One decoder reads all views, so a two-byte character split across a
                            // view boundary is kept whole.
                            char[] chars = new char[iViewSize + 1];
                            // Only the characters the decoder produced are appended, which may be
                            // fewer than the bytes read.
                            fileContent.Append(chars, 0, decoder.GetChars(buffer, 0, (int)iViewSize, chars, 0));
                            UnmapViewOfFile(pView);
                            // offset and fileSize move by the same amount, so offset always equals
                            // the bytes already read.
                            offset += iViewSize;
                            fileSize -= iViewSize;
                            // The last view holds only what remains.
                            if (fileSize < iViewSize) iViewSize = fileSize;
                        }
                    }
                    CloseHandle(pMapFile);
                }
                else
                {
                    // An empty file cannot be mapped with a zero size, so it ends here with the
                    // file handle closed and empty text returned.
                    CloseHandle(pFile);
                }
            }
            return fileContent;
        }
    }
}
