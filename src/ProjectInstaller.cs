/*
 * Registers the PAWZGraphAll service with the Windows installer tools: the process installer runs
 * it under LocalSystem, and the service installer uses the same name that PawzGraphAllService
 * sets.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PawzGraphAll
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;

            ServiceInstaller serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = "PAWZGraphAll";

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
