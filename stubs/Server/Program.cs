// Stand-in server: runs FeedServer on 127.0.0.1 until the process is stopped.
//   dotnet run --project stubs/Server -- PORT [DATA_FOLDER]
using StandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 5088;
var data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
using var server = new FeedServer(data, port);
Console.WriteLine($"stand-in server on {server.BaseUrl}");
Thread.Sleep(Timeout.Infinite);
