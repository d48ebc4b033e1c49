/*
 * Runs the LicenseRecoveryServer stand-in from the command line: dotnet run -- [prefix]
 * (default http://127.0.0.1:5072/). Press Enter to stop.
 */
using NetWorks.Stubs;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5072/";
var listener = LicenseRecoveryServerStub.Start(prefix);
Console.WriteLine("LicenseRecoveryServer stand-in listening on " + prefix + " (press Enter to stop)");
Console.ReadLine();
listener.Stop();
