// Starts the stand-in game: `host PORT` starts a walk, `join PORT` joins one on 127.0.0.1.
using System;
using System.Threading;
using Game;

if (args.Length != 2 || args[0] is not ("host" or "join") || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: Game host PORT | Game join PORT");
    return 1;
}

Walk.LoadPlugins();
var walk = new Walk();
if (args[0] == "host") walk.Host(port);
else walk.Join(port);

// Commands are read as they are typed; the end of the input leaves the walk once the commands before it ran.
new Thread(() =>
{
    while (Console.ReadLine() is { } line) walk.Type(line);
    walk.Type("quit");
}) { IsBackground = true }.Start();
walk.Run();
return 0;
