// The host program: plays MelonLoader and the game for the mod. Commands come one a line from
// the file named, or from standard input.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var session = new Session();
            using var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                if (line.Trim().Length == 0) continue;
                Console.WriteLine($"> {line.Trim()}");
                var answer = session.Execute(line);
                if (answer.Length > 0) Console.WriteLine(answer);
            }
            return 0;
        }
    }
}
