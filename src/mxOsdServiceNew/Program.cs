/*
 * Starts the program in one of three ways. With -c it hosts Service1 in the console until Q is
 * pressed. With -i or -u it installs or removes the assembly's installers, and otherwise it hands
 * Service1 to the service control manager. Install runs AssemblyInstaller on this assembly with
 * the command-line arguments. It commits after a successful install and rolls back on any failure.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;
namespace mxOsdServiceNew
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
           
            bool bConsoleMode = false;
            if (args.Length > 0)
            {
                // Only args[0] is checked, in either case. "-c" then fails both install checks and
                // falls through, so console mode starts.
                if (args[0] == "-c" || args[0] == "-C")
                {
                    bConsoleMode = true;
                }
                if (args[0] == "-i" || args[0] == "-I")
                {
                    Install(false, args);
                    return;
                }
                else if (args[0] == "-u" || args[0] == "-U")
                {
                    Install(true, args);
                    return;
                }
            }
            if (bConsoleMode)
            {
                Service1 windowsService = new Service1();
                windowsService.StartService(args);
				Console.WriteLine("Press Q to quit");
                while(Char.ToUpper(Console.ReadKey().KeyChar)!='Q');
                windowsService.StopService();
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new Service1() };
                // Blocks until the service control manager stops the service; OnStart and OnStop
                // are called from there.
                ServiceBase.Run(ServicesToRun);
            }
        }

        static void Install(bool undo, string[] args)
        {
            try
            {
                Console.WriteLine(undo ? "uninstalling" : "installing");
                using (AssemblyInstaller inst = new AssemblyInstaller(
                    typeof(Program).Assembly, args))
                {
                    // One state dictionary is passed to Install, Commit and Rollback, so each step
                    // sees what the earlier ones recorded.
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
                            inst.Commit(state);
                        }
                    }
                    catch
                    {
                        // On any failure, rollback is attempted, also after a failed uninstall,
                        // and its own errors are ignored. The original exception is rethrown to
                        // the outer catch, which prints only its message.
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
