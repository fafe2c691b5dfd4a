/*
 * Loads a native decoder DLL, binds its eight exported functions as delegates and describes the
 * PCM audio they return. If any export is missing, the constructor frees the library again.
 * Callers therefore check IsInvalid before using the delegates, and call them in the order open,
 * query format, decode, close.
 */
using System;
using System.Runtime.InteropServices;

namespace LyricsTTE
{
    public class PCMData
    {
        public UInt32 frequency;
        public UInt16 bit;
        public byte channel;
        public byte[] data;
        public int sampleLength;

        public PCMData() { }

        public int sample_size
        {
            get
            {
                // Rounds the bit depth up to whole bytes, then multiplies by the channel count:
                // 16-bit stereo gives (16+7)/8*2 = 4, and 12-bit mono gives 19/8*1 = 2.
                return (bit + 7) / 8 * channel;
            }
        }
    }

    /// <summary>
    /// Owns the module handle: base(IntPtr.Zero, true) starts it invalid and lets SafeHandle free
    /// the library through ReleaseHandle.
    /// </summary>
    class DecoderPlugin : SafeHandle
    {
        [DllImport("kernel32.dll")]
        static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll")]
        static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr hModule);

        public delegate bool dtTestFile([MarshalAs(UnmanagedType.LPWStr)] string filename);

        public delegate bool dtOpenFile([MarshalAs(UnmanagedType.LPWStr)] string filename);

        public delegate UInt32 dtGetFrequency();

        public delegate UInt16 dtGetBit();

        public delegate byte dtGetChannel();

        public delegate int dtGetSampleLength();

        /// <summary>
        /// Fills buffer with decoded PCM bytes up to buffersize; the caller treats a negative
        /// result as failure and any other result as the byte count written.
        /// </summary>
        public delegate int dtDecode(
            byte[] buffer,
            int buffersize);

        public delegate void dtCloseFile();


        public dtTestFile dTestFile;
        public dtOpenFile dOpenFile;
        public dtGetFrequency dGetFrequency;
        public dtGetBit dGetBit;
        public dtGetChannel dGetChannel;
        public dtGetSampleLength dGetSampleLength;
        public dtDecode dDecode;
        public dtCloseFile dCloseFile;

        public Delegate GetProcDelegate(Type delegateType, String lpProcName)
        {
            // Looks the export up by exact name; a missing export yields null rather than an
            // exception, and the constructor checks for that.
            IntPtr addr = DecoderPlugin.GetProcAddress(handle, lpProcName);
            if (addr == IntPtr.Zero)
                return null;

            return Marshal.GetDelegateForFunctionPointer(addr, delegateType);
        }

        public DecoderPlugin(String dllfilename)
            : base(IntPtr.Zero, true)
        {
            IntPtr h = DecoderPlugin.LoadLibrary(dllfilename);
            // On load failure the handle stays zero, so IsInvalid is true and no delegates are
            // bound.
            if (h == IntPtr.Zero)
                return;
            this.SetHandle(h);

            // プラグインからメソッドを取得し登録
            dTestFile = (dtTestFile)GetProcDelegate(typeof(dtTestFile), "LTTEDecoder_TestFile");
            dOpenFile = (dtOpenFile)GetProcDelegate(typeof(dtOpenFile), "LTTEDecoder_OpenFile");
            dGetFrequency = (dtGetFrequency)GetProcDelegate(typeof(dtGetFrequency), "LTTEDecoder_GetFrequency");
            dGetBit = (dtGetBit)GetProcDelegate(typeof(dtGetBit), "LTTEDecoder_GetBit");
            dGetChannel = (dtGetChannel)GetProcDelegate(typeof(dtGetChannel), "LTTEDecoder_GetChannel");
            dGetSampleLength = (dtGetSampleLength)GetProcDelegate(typeof(dtGetSampleLength), "LTTEDecoder_GetSampleLength");
            dDecode = (dtDecode)GetProcDelegate(typeof(dtDecode), "LTTEDecoder_Decode");
            dCloseFile = (dtCloseFile)GetProcDelegate(typeof(dtCloseFile), "LTTEDecoder_CloseFile");
            if (
                    dTestFile == null ||
                    dOpenFile == null ||
                    dGetFrequency == null ||
                    dGetBit == null ||
                    dGetChannel == null ||
                    dGetSampleLength == null ||
                    dDecode == null ||
                    dCloseFile == null
               )
            {
                // プラグインが壊れているので開放
                DecoderPlugin.FreeLibrary(handle);
                // Zeroing the handle marks the plugin invalid, so SafeHandle will not call
                // ReleaseHandle and free the module again.
                handle = IntPtr.Zero;
            }
        }

        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected override bool ReleaseHandle()
        {
            return DecoderPlugin.FreeLibrary(handle);
        }
    }
}
