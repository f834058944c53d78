using System;
using CosmeticsMenuPlus.Example;

// Reads commands from standard input, one a line, until `quit` or the end of input.
Host host = Host.Start(args.Length > 0 ? args[0] : null, Console.Out);
Console.WriteLine("Game folder: " + host.GameFolder);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // Piped commands are echoed, so the output reads as a session.
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    host.Run(line);
}
