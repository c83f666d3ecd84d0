// Entry point of the stand-ins for the outside servers GarmeMex talks to: the SCIM service and
// the update server. Usage:
//   mono Servers.exe scim <prefix> <token> [domain ...]
//   mono Servers.exe update <prefix> <folder>
// It prints one line when listening and runs until the process is killed.
using System;
using System.Linq;
using System.Threading;

namespace GarmeMex.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "scim")
            {
                new ScimServer(args[1], args[2], args.Skip(3)).Start();
                Console.WriteLine("SCIM stand-in listening on " + args[1]);
            }
            else if (args.Length == 3 && args[0] == "update")
            {
                new UpdateServer(args[1], args[2]).Start();
                Console.WriteLine("update stand-in listening on " + args[1]);
            }
            else
            {
                Console.Error.WriteLine("usage: Servers.exe scim <prefix> <token> [domain ...]");
                Console.Error.WriteLine("       Servers.exe update <prefix> <folder>");
                return 1;
            }

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
