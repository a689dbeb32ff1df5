// Stand-in for the AlviZa key API (not the real server): serves on 127.0.0.1 until Ctrl+C.
using KeyApiStub;

var url = "http://127.0.0.1:5077";
var i = Array.IndexOf(args, "--urls");
if (i >= 0 && i + 1 < args.Length) url = args[i + 1];

using var server = new KeyApiStubServer(url, Console.Out);
server.Start();
Console.WriteLine($"AlviZa key API stand-in (not the real server) on {server.BaseUrl}; Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
