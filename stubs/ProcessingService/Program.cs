// Starts the processing service stand-in until it is stopped:
//   ProcessingService.exe [--port 8765] [--steps 3] --account EMAIL:PASSWORD ...
using System;
using System.Collections.Generic;
using System.Threading;

namespace ProcessingService
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var port = "8765";
            var steps = 3;
            var accounts = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = args[i + 1];
                else if (args[i] == "--steps")
                    steps = int.Parse(args[i + 1]);
                else if (args[i] == "--account")
                {
                    var account = args[i + 1].Split(new[] { ':' }, 2);
                    accounts[account[0]] = account[1];
                }
            }
            var prefix = "http://127.0.0.1:" + port + "/";
            using (var service = new Service(prefix, accounts, steps))
            {
                service.Start();
                Console.WriteLine("Processing service stand-in listening on " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
