/*
 * The start: dotnet run --project example -- <world file>. Loads the plug-in into a stand-in game
 * and runs the world file, printing each piece's support at every settle.
 */
using System;
using System.IO;
using TelmeVia.Example;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- <world file>");
    return 2;
}

using (World world = new World(Console.Out))
{
    world.Run(File.ReadAllLines(args[0]));
}
return 0;
