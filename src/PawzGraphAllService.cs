using System;
using System.ServiceProcess;

namespace PawzGraphAll
{
    public class PawzGraphAllService : ServiceBase
    {
        GraphAllControl control = new GraphAllControl();

        public PawzGraphAllService()
        {
            // Has to match the ServiceName set in ProjectInstaller, or the installed service will
            // not be the one this process runs.
            ServiceName = "PAWZGraphAll";
        }

        protected override void OnStart(string[] args)
        {
            // an exception out of OnStart fails the start, so the service does not stay running
            if (control.start() == 0)
                throw new Exception("java unable to start");
        }

        protected override void OnStop()
        {
            control.stop();
        }

        public static void Main()
        {
            // Run blocks until the service is stopped.
            ServiceBase.Run(new PawzGraphAllService());
        }
    }
}
