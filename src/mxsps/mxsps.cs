using System;
using System.Runtime.InteropServices;

namespace mxsps
{
    /// <summary>
    /// The numbers are meant to be passed as the Int32 port_interface of mxsp_set_interface and
    /// compared with what mxsp_get_interface returns, so changing them changes what is sent to the
    /// card.
    /// </summary>
    [Flags]
    public enum _SERIALIF_MODE_
    {
        SIF_MODE_RS485_2W = 0,        ///< RS485 2-Wire mode \n
        SIF_MODE_RS422 = 1,           ///< RS422 mode \n
        SIF_MODE_RS232 = 2,           ///< RS232 mode \n 
        SIF_MODE_UNKNOWN = 3          ///< Unknown mode 
    }

    /// <summary>
    /// Holds only the native imports. The handle returned by mxsp_open is the fd that the get, set
    /// and close calls take, and mxsp_close releases it.
    /// </summary>
    public class mxsps
    {

        #region MXSP_lib_dll import
        // open MXSP port, return mxsp_fd
        [DllImport("mxsp.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern System.IntPtr mxsp_open();

        // list interface available in this MXSP port
        [DllImport("mxsp.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Int32 mxsp_list_interface();

        //close MXSP port 
        [DllImport("mxsp.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void mxsp_close(System.IntPtr fd);

        //get the interface selection of the given port
        [DllImport("mxsp.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Int32 mxsp_get_interface(System.IntPtr fd, Int32 port_no);

        //set the port interface
        [DllImport("mxsp.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Int32 mxsp_set_interface(System.IntPtr fd, Int32 port_no, Int32 port_interface);

        #endregion
    }
}
