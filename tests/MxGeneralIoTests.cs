#if MXOSD
using MxGeneralIo = mxOsd.MxGeneralIo;
#else
using MxGeneralIo = mxOsdServiceNew.MxGeneralIo;
#endif
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace Tests
{
    public class MxGeneralIoTests
    {
        private static byte ReadCmos(uint index)
        {
            MxGeneralIo.MxSetGeneralIoVal(MxGeneralIo.IO_TYPE_IOBASE, 0x72, index, 1);
            IntPtr value = Marshal.AllocHGlobal(1);
            MxGeneralIo.MxGetGeneralIoVal(MxGeneralIo.IO_TYPE_IOBASE, 0x73, value, 1);
            byte read = Marshal.ReadByte(value);
            Marshal.FreeHGlobal(value);
            return read;
        }

        [Fact]
        public void BeforeOpenBrightnessReadsZero()
        {
            Assert.Equal(0, new MxGeneralIo().GetBrightnessValFromCmos());
        }

        [Fact]
        public void BrightnessIsKeptInCmosWithItsComplement()
        {
            MxGeneralIo io = new MxGeneralIo();
            Assert.True(io.Open());
            try
            {
                // CMOS starts zeroed: no valid complement, so 100 is read and written back.
                Assert.Equal(100, io.GetBrightnessValFromCmos());
                Assert.Equal(0x64, ReadCmos(0x7E));
                Assert.Equal(0x9B, ReadCmos(0x7F));

                io.SetBrightnessValFromCmos(42);
                Assert.Equal(42, io.GetBrightnessValFromCmos());
            }
            finally
            {
                io.Close();
            }
        }
    }
}
