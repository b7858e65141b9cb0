/*
 * Command-line front end to shortcut_handler that runs one set, get or delete for an extension and
 * handler. It then reads the command back and prints the outcome, that command, and whether the
 * process runs as administrator.
 */
using System;

using CSHARP_HELPER;

namespace CSHARP_HELPER_EXAMPLE
{
    // example: csharp_helper_example.exe set|get|delete extension handler [command]
    class Program
    {
        static int Main(string[] args)
        {
            // set needs a fourth argument, the command itself; get and delete need only three.
            if (args.Length < 3 || (args[0] == "set" && args.Length < 4))
            {
                Console.WriteLine("Použití: csharp_helper_example.exe set|get|delete přípona handler [příkaz]");
                return 1;
            }

            shortcut_handler sc_handler = new shortcut_handler();
            string command;
            bool result;

            if (args[0] == "set") result = sc_handler.SetExtensionCommand(args[1], args[2], args[3]);
            else if (args[0] == "get") result = sc_handler.GetExtensionCommand(args[1], args[2], out command);
            else if (args[0] == "delete") result = sc_handler.DeleteExtensionCommand(args[1], args[2]);
            else { Console.WriteLine("Neznámý příkaz: " + args[0]); return 1; }

            // Reads again after every action, so the printed command shows the state left behind
            // rather than only the action's own result.
            sc_handler.GetExtensionCommand(args[1], args[2], out command);

            Console.WriteLine(args[0] + ": " + result);
            Console.WriteLine("příkaz: " + command);
            Console.WriteLine("administrátor: " + new security().IsAdministrator());
            // Exit code 0 on success, 2 when the action fails, 1 for usage errors.
            return result ? 0 : 2;
        }
    }
}
