// Starts the auth stand-in (see AuthStub.cs) until Enter is pressed or the process is stopped.
using Ellerio.Lite.Stubs;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:54321/";
using var stub = AuthStub.Start(prefix, args.Length > 1 ? Path.GetFullPath(args[1]) : null);
Console.WriteLine($"Auth stand-in listening on {prefix}; set ELLERIO_AUTH_URL={prefix} for the program.");
if (Console.IsInputRedirected) await Task.Delay(Timeout.Infinite);
Console.ReadLine();
