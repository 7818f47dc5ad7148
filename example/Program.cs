// The example host's entry point: dotnet run --project example [-- ROLE [FOLDER]] reads commands from standard input,
// one a line, until the input ends or "quit", and prints each command's output.
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string role = args.Length > 0 ? args[0] : "host";
            string folder = args.Length > 1 ? args[1] : null;
            using World world = World.Start(role, folder);
            Console.WriteLine($"Example host ready: role {world.Role}, config and saves in {world.Folder}. Type help.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                string output = world.Run(line);
                if (output.Length > 0) Console.WriteLine(output);
            }
            return 0;
        }
    }
}
