/*
 * Entry point that hands a new LiveEduService to the service controller.
 */
using System.ServiceProcess;

namespace LiveEduService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new LiveEduService());
        }
    }
}
