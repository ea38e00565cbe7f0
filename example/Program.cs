using System;
using System.IO;
using Ralnoza.Example;

// Starts the game's side, loads the mod, then runs the command script named on the command line,
// or standard input when none is named.
Host.Start();
if (args.Length > 0)
{
    if (!File.Exists(args[0]))
    {
        Console.Error.WriteLine("No script at " + args[0]);
        return 1;
    }
    using var script = new StreamReader(args[0]);
    Host.RunScript(script);
}
else Host.RunScript(Console.In);
return 0;
