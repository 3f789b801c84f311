/*
 * After an installation commits, tries to start the Windows service named MxOSD, which
 * ProjectInstaller in the same assembly registers. Any exception from the start is swallowed, so
 * the install still completes.
 */
using System;
using System.Collections;
using System.Configuration.Install;

namespace mxOsd
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class Installer1 : Installer
    {
        public Installer1()
        {
            InitializeComponent();
        }

        protected override void OnCommitted(IDictionary savedState)
        {
            base.OnCommitted(savedState);
            try
            {
                System.ServiceProcess.ServiceController serviceController = new System.ServiceProcess.ServiceController("MxOSD");
                serviceController.Start();
            }
            catch (Exception)
            {
            }
        }
    }
}
