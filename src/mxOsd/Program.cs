/*
 * Entry point for the MxOSD executable. The first argument selects console mode (-c), install (-i)
 * or uninstall (-u); with none of these, the process hands ServiceMxOsd to the service control
 * manager. Console mode calls the service's start and stop wrappers directly around a keypress
 * loop. Install and uninstall drive this assembly's installer classes through AssemblyInstaller.
 * MxGeneralIo wraps a native I/O library that reads and writes a brightness byte stored with a
 * complement check byte.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Collections;


namespace mxOsd
{
    /// <summary>
    /// Open must succeed before GetBrightnessValFromCmos or SetBrightnessValFromCmos touch the
    /// ports; until then they return 0 or do nothing.
    /// </summary>
    class MxGeneralIo
    {
        public const int IO_TYPE_SUPERIO = 0;
        public const int IO_TYPE_IOBASE = 1;
        private bool m_Init;

        [System.Runtime.InteropServices.DllImport("MxGeneralIo.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool MxGeneralIoOpen();

        [System.Runtime.InteropServices.DllImport("MxGeneralIo.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern void MxGeneralIoClose();

        /// <summary>
        /// The get call writes its result through a pointer to caller-allocated unmanaged memory,
        /// which is why GetBrightnessValFromCmos allocates and frees a buffer around each read.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("MxGeneralIo.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool MxGetGeneralIoVal(int nIoType, UInt16 wIoAddress, IntPtr pdwPortVal, byte bSize);

        [System.Runtime.InteropServices.DllImport("MxGeneralIo.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool MxSetGeneralIoVal(int nIoType, UInt16 wIoAddress, UInt32 dwPortValue, byte bSize);

        public bool Open()
        {
            // Returns false if already open or if the native open fails.
            if (m_Init)
                return false;

            // m_Init is set only after the native open succeeds, so a failed open can be retried
            // and Close will not call the native close.
            if (!MxGeneralIoOpen())
                return false;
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
        /// Reads a value byte and a check byte, and accepts the value only when the check byte is
        /// its bitwise complement; otherwise it writes the default 100 and returns that.
        /// </summary>
        public byte GetBrightnessValFromCmos()
        {
            if (!m_Init)
                return 0;

            IntPtr _ptr = IntPtr.Zero;
            byte[] value = new byte[1];
            byte[] cvalue = new byte[1];
            // Writes 0x7E to address 0x72 and reads one byte back from 0x73; the second block
            // repeats this with 0x7F to get the check byte.
            MxSetGeneralIoVal(MxGeneralIo.IO_TYPE_IOBASE, 0x72, 0x7E, 1);
            _ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(value.Length);
            MxGetGeneralIoVal(MxGeneralIo.IO_TYPE_IOBASE, 0x73, _ptr, 1);
            System.Runtime.InteropServices.Marshal.Copy(_ptr, value, 0, value.Length);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(_ptr);

            MxSetGeneralIoVal(MxGeneralIo.IO_TYPE_IOBASE, 0x72, 0x7F, 1);
            _ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(cvalue.Length);
            MxGetGeneralIoVal(MxGeneralIo.IO_TYPE_IOBASE, 0x73, _ptr, 1);
            System.Runtime.InteropServices.Marshal.Copy(_ptr, cvalue, 0, cvalue.Length);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(_ptr);

            // The byte cast wraps the sum, so the test holds exactly when cvalue equals ~value:
            // for value 100 (0x64) the check byte is 0x9B, and 0x64 + 0x9B = 0xFF.
            if ((byte)(value[0] + cvalue[0]) == 0xFF)
            {
                return value[0];
            }
            else
            {
                // A failed check, for example both bytes 0x00 (sum 0x00), stores 100 with its
                // complement so the next read passes.
                SetBrightnessValFromCmos(100);
                return 100;
            }
        }

        public void SetBrightnessValFromCmos(byte blInputValue)
        {
            if (!m_Init)
                return;

            MxSetGeneralIoVal(MxGeneralIo.IO_TYPE_IOBASE, 0x72, 0x7E, 1);
            MxSetGeneralIoVal(MxGeneralIo.IO_TYPE_IOBASE, 0x73, Convert.ToUInt32(blInputValue), 1);
            MxSetGeneralIoVal(MxGeneralIo.IO_TYPE_IOBASE, 0x72, 0x7F, 1);
            // Stores the complement next to the value so the get can verify it; the value 0 is
            // stored with 0xFF.
            MxSetGeneralIoVal(MxGeneralIo.IO_TYPE_IOBASE, 0x73, Convert.ToUInt32((byte)~blInputValue), 1);
        }
    }

    static class Program
    {
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        static void Main(string[] args)
        {
            bool isConsole = false;

            if (args.Length > 0)
            {
                // Flags match in either case. -c only selects console mode, while -i and -u
                // install or uninstall and then exit without running the service.
                if ((args[0] == "-c") || (args[0] == "-C"))
                {
                    isConsole = true;
                }
                if ((args[0] == "-i") || (args[0] == "-I"))
                {
                    Install(false, args);
                    return;
                }
                if ((args[0] == "-u") || (args[0] == "-U"))
                {
                    Install(true, args);
                    return;
                }
            }

            if (isConsole)
            {
                ServiceMxOsd myService = new ServiceMxOsd();
                // The full args array, flag included, goes to OnStart, which takes a serial port
                // name from args[2]. With the arguments -c x COM5 it opens COM5; with fewer than
                // three arguments it uses COM3.
                myService.StartService(args);

                Console.WriteLine("Press Q to quit");
                ConsoleKeyInfo key;
                // Only q or Q ends the loop; StopService then stops the listener and closes the
                // serial controller.
                do
                {
                    key = Console.ReadKey();
                } while (Char.ToUpper(key.KeyChar) != 'Q');
                myService.StopService();
            }
            else
            {
                // Without -c the process expects the service control manager to have launched it,
                // and ServiceBase.Run blocks until the service stops.
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
                { 
                    new ServiceMxOsd() 
                };

                ServiceBase.Run(ServicesToRun);
            }
        }

        /// <summary>
        /// Runs every RunInstaller class in this assembly, here ProjectInstaller and Installer1,
        /// with the command-line arguments passed to the install context. Any error ends up as one
        /// line on standard error.
        /// </summary>
        static void Install(bool undo, string[] args)
        {
            try
            {
                Console.WriteLine(undo ? "uninstalling" : "installing");
                using (AssemblyInstaller inst = new AssemblyInstaller(
                    typeof(Program).Assembly, args))
                {

                    IDictionary state = new Hashtable();
                    inst.UseNewContext = true;
                    try
                    {
                        if (undo)
                        {
                            inst.Uninstall(state);
                        }
                        else
                        {
                            inst.Install(state);
                            // Commit runs only after Install succeeds, and committing is what
                            // makes Installer1.OnCommitted start the new MxOSD service.
                            inst.Commit(state);
                        }
                    }
                    catch
                    {
                        // On any failure, including a failed uninstall, a rollback is attempted
                        // with the same state dictionary. Its own errors are discarded, so the
                        // original exception is the one rethrown and printed.
                        try
                        {
                            inst.Rollback(state);
                        }
                        catch { }
                        throw;
                    }
                }


            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }
    }
}
