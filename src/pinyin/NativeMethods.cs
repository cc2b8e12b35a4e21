/*
 * Declares constants and byte-packed structures that mirror a native result layout, so unsafe code
 * can read the result's text buffers and word entries through raw pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace dalroren.pinyin
{
    static class NativeMethods
    {
        public const int FELANG_REQ_REV = 0x00030000;
        public const int FELANG_CMODE_PINYIN = 0x00000100;

        /// <summary>
        /// Pack = 1 removes padding, so each field's offset depends on the order and size of the
        /// fields before it; reordering or resizing a field shifts every later offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MORRSLT
        {
            public UInt32 dwSize;
            public unsafe char* pwchOutput;
            public UInt16 cchOutput;
            public unsafe char* pwchRead;
            public UInt16 cchRead;
            public unsafe UInt16* pchInputPos;
            public unsafe UInt16* pchOutputIdxWDD;
            public unsafe UInt16* pchReadIdxWDD;
            public unsafe UInt16* paMonoRubyPos;
            public unsafe WDD* pWDD;
            public int cWDD;
            public unsafe void* pPrivate;
        };

        /// <summary>
        /// WDD uses the same byte packing, so its size as an array element also has no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WDD
        {
            public UInt16 wDispPos;
            public UInt16 wReadPos;
            public UInt16 cchDisp;
            public UInt16 cchRead;
            public UInt32 WDD_nReserve1;
            public UInt16 nPos;
            public unsafe void* pReserved;
        };
    };
}
