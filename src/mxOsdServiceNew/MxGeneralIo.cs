/*
 * Wraps a native general I/O library to read and write a brightness value that is stored as one
 * byte plus its bitwise complement. Open must succeed before the other methods act; until then
 * they return 0 or do nothing. Each access first writes a selector to address 0x72, then reads or
 * writes address 0x73. Selector 0x7E reaches the value and 0x7F its complement.
 */
using System;
using System.Runtime.InteropServices;


namespace mxOsdServiceNew
{
    class MxGeneralIo
    {
        [DllImport("MxGeneralIo.dll")]
        public static extern bool MxGeneralIoOpen();
        [DllImport("MxGeneralIo.dll")]
        public static extern void MxGeneralIoClose();
        [DllImport("MxGeneralIo.dll")]
        public static extern bool MxGetGeneralIoVal(int nIoType, ushort wIoAddress, IntPtr pdwPortVal, Byte bSize);
        [DllImport("MxGeneralIo.dll")]
        public static extern bool MxSetGeneralIoVal(int nIoType, ushort wIoAddress, uint dwPortValue, Byte bSize);
        public const int IO_TYPE_SUPERIO = 0;
        public const int IO_TYPE_IOBASE = 1;
        
        /// <summary>
        /// Returns false both when already open and when the native open fails, so false alone does
        /// not mean the library is closed.
        /// </summary>
        public bool Open()
        {
            if (m_Init) return false;
            if (!MxGeneralIoOpen()) return false;
            m_Init = true;
            return true;
        }

        public void Close()
        {
            if (m_Init)
            {
                MxGeneralIoClose();
                m_Init = false;
            }
        }

        /// <summary>
        /// If value plus complement equals 0xFF, the stored value is returned; for example 0x50
        /// with 0xAF returns 0x50. Any other pair, such as two zero bytes, makes it write 0x64 with
        /// complement 0x9B and return 0x64. The results of the native calls are not checked.
        /// </summary>
        public byte GetBrightnessValFromCmos()
        {
            if (!m_Init) return 0;
            IntPtr pdwPortVal = IntPtr.Zero;
            byte[] blValue = new byte[1];
            byte[] blComplementValue = new byte[1];
            MxSetGeneralIoVal(IO_TYPE_IOBASE, 0x72, 0x7E, 1);
            // One byte of unmanaged memory is allocated for each read and freed right after its
            // value is copied out.
            pdwPortVal = Marshal.AllocHGlobal(blValue.Length);
            MxGetGeneralIoVal(IO_TYPE_IOBASE, 0x72 + 1, pdwPortVal, 1);
            Marshal.Copy(pdwPortVal, blValue, 0, blValue.Length);
            Marshal.FreeHGlobal(pdwPortVal);
            MxSetGeneralIoVal(IO_TYPE_IOBASE, 0x72, 0x7F, 1);

            pdwPortVal = Marshal.AllocHGlobal(blComplementValue.Length);
            MxGetGeneralIoVal(IO_TYPE_IOBASE, 0x72 + 1, pdwPortVal, 1);
            Marshal.Copy(pdwPortVal, blComplementValue, 0, blComplementValue.Length);
            Marshal.FreeHGlobal(pdwPortVal);
            if ((blValue[0] + blComplementValue[0]) == 0xff)
            {
                return blValue[0];
            }
            SetBrightnessValFromCmos(0x64);
            return 0x64;
        }

        public void SetBrightnessValFromCmos(byte blInputValue)
        {
            if (!m_Init) return;
            MxSetGeneralIoVal(IO_TYPE_IOBASE, 0x72, 0x7E, 1);
            MxSetGeneralIoVal(IO_TYPE_IOBASE, 0x72 + 1, Convert.ToUInt32(blInputValue), 1);
            MxSetGeneralIoVal(IO_TYPE_IOBASE, 0x72, 0x7F, 1);
            // ~ on a byte yields an int, and the cast keeps the low 8 bits, so 0x64 becomes 0x9B.
            blInputValue = (byte)~blInputValue;            
            MxSetGeneralIoVal(IO_TYPE_IOBASE, 0x72 + 1, Convert.ToUInt32(blInputValue), 1);
        }

        /// <summary>
        /// True between a successful Open and the next Close.
        /// </summary>
        bool m_Init = false;
        
    }
}
