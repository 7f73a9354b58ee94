/*
 * Entry point that hands a single MainServiceBase instance to the Windows service runtime.
 */
using System.ServiceProcess;

namespace ZKAccessPush.ServiceApp
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[]
            {
                new MainServiceBase()
            });
        }
    }
}
