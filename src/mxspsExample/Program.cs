using System;

namespace mxspsExample
{
    /// <summary>
    /// Opens the card, lists the interfaces its ports can take, sets the port given to the mode
    /// given, reads the port back and closes the card, printing each result.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            int port, mode;
            if (args.Length < 2 || !int.TryParse(args[0], out port) || !int.TryParse(args[1], out mode))
            {
                Console.Error.WriteLine("usage: mxspsExample PORT MODE (MODE 0 RS485 2-wire, 1 RS422, 2 RS232)");
                return 2;
            }

            IntPtr fd = mxsps.mxsps.mxsp_open();
            Console.WriteLine("open: handle {0}", fd);
            Console.WriteLine("interfaces: 0x{0:X}", mxsps.mxsps.mxsp_list_interface());
            Console.WriteLine("set port {0} to {1}: {2}", port, (mxsps._SERIALIF_MODE_)mode, mxsps.mxsps.mxsp_set_interface(fd, port, mode));
            Console.WriteLine("port {0} reads {1}", port, (mxsps._SERIALIF_MODE_)mxsps.mxsps.mxsp_get_interface(fd, port));
            mxsps.mxsps.mxsp_close(fd);
            Console.WriteLine("closed");
            return 0;
        }
    }
}
