/*
 * Builds the tag namespace from OPCTags.txt, starts the server, then runs data collection until
 * Enter is pressed and stops it.
 */
using System;

namespace WelnoDor
{
    public class Program
    {
        public static void Main()
        {
            NDI.SLIKDA.Interop.SLIKServer Svr = new NDI.SLIKDA.Interop.SLIKServer();
            CServer objServer = new CServer(Svr);
            objServer.InitNamespace();
            // Tags are added before the server starts, and a tag prints its value changes only
            // once the server has started.
            Svr.StartServer();
            DeviceData data = new DeviceData(Svr);
            data.StartDataCollection(objServer);
            Console.WriteLine("WelnoDor OPC server running; press Enter to stop.");
            Console.ReadLine();
            data.StopDataCollection();
        }
    }
}
