/*
 * Runs the OemVerificationServer stand-in from the command line: dotnet run -- [prefix]
 * (default http://127.0.0.1:5073/). Press Enter to stop.
 */
using NetWorks.Stubs;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5073/";
var listener = OemVerificationServerStub.Start(prefix);
Console.WriteLine("OemVerificationServer stand-in listening on " + prefix + " (press Enter to stop)");
Console.ReadLine();
listener.Stop();
