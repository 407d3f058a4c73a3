// Does the CAO engine's part as a host, and no more: connects the provider's controller, opens a
// ticket as a CAO file, executes the command/parameter pairs on it, printing what each returns.
using System;
using System.IO;
using CaoProv.Edgewall.Trac;

namespace CaoHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: CaoHost.exe CONTROLLER-OPTION FILE-OPTION [COMMAND PARAMETER]...");
                return 1;
            }
            var controller = new CaoManagedProvController();
            controller.Connect("Trac", args[0]);
            var file = controller.AddFile("Ticket", args[1]);
            for (var i = 2; i + 1 < args.Length; i += 2)
            {
                object param = args[i + 1];
                switch (args[i].ToUpper())
                {
                    case "NOTIFY":
                        param = bool.Parse(args[i + 1]);
                        break;
                    case "ATTACH":
                        param = new object[] { Path.GetFileName(args[i + 1]), null, File.ReadAllBytes(args[i + 1]) };
                        break;
                }
#pragma warning disable 612 // the SDK marks the file's Execute obsolete
                Console.WriteLine("{0} {1} -> {2}", args[i], args[i + 1], file.Execute(args[i], param));
#pragma warning restore 612
            }
            Console.WriteLine("ID -> {0}", file.ID);
            return 0;
        }
    }
}
