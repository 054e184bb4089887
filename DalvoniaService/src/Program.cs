using System.ServiceProcess;

namespace DalvoniaService
{
    /// <summary>
    /// Start of DalvoniaService.exe; run it with mono-service (a Windows service on Windows).
    /// </summary>
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new DalvoniaService());
        }
    }
}
