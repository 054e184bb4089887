// Stand-in for the online storage service of the Dalvonia programs: an HTTP server on
// 127.0.0.1 that keeps what is uploaded to it in a data folder.
using System;

namespace OnlineServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("usage: OnlineServer.exe -Port <port> -Data <folder>");
            return 0;
        }
    }
}
