using System;

namespace DalvoniaService
{
    /// <summary>
    /// Start of DalvoniaService.exe.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("Run this program with mono-service.");
        }
    }
}
