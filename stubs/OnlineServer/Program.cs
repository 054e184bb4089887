// Stand-in for the online storage service of the Dalvonia programs: an HTTP server on
// 127.0.0.1 that keeps what is uploaded to it in a data folder (see Server.cs and Store.cs).
using System;
using System.Threading;

namespace OnlineServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            int nPort = 8780;
            string sData = "OnlineServerData";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "-Port")
                {
                    nPort = int.Parse(args[i + 1]);
                }
                else if (args[i] == "-Data")
                {
                    sData = args[i + 1];
                }
            }
            Server oServer = new Server(nPort, sData);
            oServer.Start();
            Console.WriteLine("OnlineServer listening on {0}, data in {1}", oServer.sUrl, oServer.oStore.sRoot);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
