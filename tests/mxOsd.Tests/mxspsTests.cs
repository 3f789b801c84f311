/*
 * Each test opens a handle with mxsp_open, sets or reads one port's interface mode, checks the
 * results, then closes the handle.
 */
using mxsps;
using Xunit;

namespace Tests
{
    public class mxspsTests
    {
        [Fact]
        public void InterfaceSetIsReadBack()
        {
            System.IntPtr fd = mxsps.mxsps.mxsp_open();
            // The list call returns a bitmask indexed by mode value, so RS422 must be offered
            // before port 3 is set to it.
            Assert.NotEqual(0, mxsps.mxsps.mxsp_list_interface() & (1 << (int)_SERIALIF_MODE_.SIF_MODE_RS422));
            Assert.Equal(0, mxsps.mxsps.mxsp_set_interface(fd, 3, (int)_SERIALIF_MODE_.SIF_MODE_RS422));
            Assert.Equal((int)_SERIALIF_MODE_.SIF_MODE_RS422, mxsps.mxsps.mxsp_get_interface(fd, 3));
            mxsps.mxsps.mxsp_close(fd);
        }

        [Fact]
        public void ModeOutOfRangeIsRefused()
        {
            System.IntPtr fd = mxsps.mxsps.mxsp_open();
            Assert.True(mxsps.mxsps.mxsp_set_interface(fd, 1, (int)_SERIALIF_MODE_.SIF_MODE_UNKNOWN) < 0);
            // After the refused set, port 1 is expected to report RS232.
            Assert.Equal((int)_SERIALIF_MODE_.SIF_MODE_RS232, mxsps.mxsps.mxsp_get_interface(fd, 1));
            mxsps.mxsps.mxsp_close(fd);
        }
    }
}
