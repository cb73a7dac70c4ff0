// The host example: `dotnet run --project examples/Host -- [--game DIR] [--without lostcity|sakura]`,
// then one command a line on standard input (see Session.Do).
using System;
using System.Collections.Generic;

string folder = "game";
var without = new List<string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--game") folder = args[i + 1];
    else if (args[i] == "--without") without.Add(args[i + 1]);
}
var session = new Session(folder, without);
Console.WriteLine($"game folder {session.Folder}; {GameStandIn.Status()}");
string line;
while (!session.Quit && (line = Console.ReadLine()) != null)
{
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    var said = session.Do(line);
    if (said.Length > 0) Console.WriteLine(said);
}
if (!session.Quit) session.RunUntilQuit();
