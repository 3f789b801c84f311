/*
 * Installer picked up by AssemblyInstaller; its designer part registers MxOSD as an automatic
 * LocalSystem service.
 */
using System.Configuration.Install;

namespace mxOsd
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
