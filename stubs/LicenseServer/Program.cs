/*
 * Runs the LicenseServer stand-in from the command line: dotnet run -- [prefix]
 * (default http://127.0.0.1:5071/). Press Enter to stop.
 */
using NetWorks.Stubs;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5071/";
var listener = LicenseServerStub.Start(prefix);
Console.WriteLine("LicenseServer stand-in listening on " + prefix + " (press Enter to stop)");
Console.ReadLine();
listener.Stop();
