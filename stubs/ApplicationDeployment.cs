// Stand-in for System.Deployment.Application.ApplicationDeployment, which Mono's System.Deployment
// does not hold. A program started from its own folder is never network-deployed, so
// IsNetworkDeployed is false and CurrentDeployment, as on .NET, refuses to answer.
using System;

namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        public static bool IsNetworkDeployed
        {
            get { return false; }
        }

        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidOperationException("Application is not network deployed."); }
        }

        public bool IsFirstRun
        {
            get { return false; }
        }
    }
}
