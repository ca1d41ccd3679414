/*
 * A command-line example that takes a server, user and password and connects through TDbBrowser.
 * It prints the databases and workspaces the browser reports, then switches to the first
 * workspace's database and prints its details before disconnecting. Exit code 2 means too few
 * arguments, 1 means a failed connect or database change, and 0 means success, including when
 * there are no workspaces.
 */
using System;
using System.Linq;
using MelriRel.LanlafenIntegration;

namespace MelriRel.Example
{
    /// <summary>
    /// Connects to a Lanlafen server, prints its databases and workspaces, then opens the first
    /// workspace's database and prints its tax memory id and tables.
    ///   dotnet LanlafenExample.dll &lt;server&gt; &lt;user&gt; &lt;password&gt;
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: LanlafenExample <server> <user> <password>");
                return 2;
            }

            var browser = new TDbBrowser("", "", "", "", "__Sys__");
            if (!browser.Connect(args[0], "", args[1], args[2]))
            {
                Console.Error.WriteLine($"Could not connect to {args[0]}.");
                return 1;
            }

            Console.WriteLine("Databases: " + string.Join(", ", browser.Databases));
            // Read once into a local, so the loop, the length check and the index below all use
            // the same array.
            var workspaces = browser.Workspaces;
            foreach (var workspace in workspaces)
                Console.WriteLine($"Workspace {workspace.Id}: {workspace.Name} ({workspace.Database})");
            if (workspaces.Length == 0)
                return 0;

            // ChangeDatabase takes the server and credentials again along with the database name.
            // A false result ends the run with exit code 1.
            if (!browser.ChangeDatabase(args[0], args[1], args[2], workspaces[0].Database))
            {
                Console.Error.WriteLine($"Could not open {workspaces[0].Database}.");
                return 1;
            }
            Console.WriteLine($"Current database: {browser.CurrentDatabase}");
            Console.WriteLine($"Tax memory id: {browser.GetTaxMemoryId()}");
            Console.WriteLine("Tables: " + string.Join(", ", browser.Tables));
            browser.Disconnect();
            return 0;
        }
    }
}
