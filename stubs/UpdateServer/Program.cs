/*
 * Runs the UpdateServer stand-in from the command line: dotnet run -- <folder> [prefix]
 * (default http://127.0.0.1:5074/); the folder holds version.json and version.json.sig.
 * Press Enter to stop.
 */
using NetWorks.Stubs;

string folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
string prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:5074/";
var listener = UpdateServerStub.Start(prefix, folder);
Console.WriteLine("UpdateServer stand-in serving " + folder + " on " + prefix + " (press Enter to stop)");
Console.ReadLine();
listener.Stop();
