// Stand-in for the file-management web service (SOAP, FileManagementWSSoap), for this project's tests.
// Usage: mono FileManagementWS.exe <port> <root folder>   (port 0 = a free port; stops on Ctrl+C)
using System;
using System.Threading;

namespace FileManagementWSStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: FileManagementWS.exe <port> <root folder>");
                return 2;
            }
            using (var service = new Service(port, args[1]).Start())
            {
                Console.WriteLine("FileManagementWS stand-in on http://127.0.0.1:" + service.Port + "/FileManagementWS.asmx, root " + service.Root);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
