/*
 * Hands a new AutoSync instance to ServiceBase.Run, so the process runs as a Windows service.
 */
using System.ServiceProcess;

namespace AutoSync
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new AutoSync());
        }
    }
}
