/*
 * Starts the game world, prints each registered piece with its display name, then runs the job
 * named by the first argument, returning 1 for an unknown name.
 */
using System;
using System.Linq;

GameWorld.Start();
foreach (var piece in GameWorld.Registered())
    Console.WriteLine($"{piece.name}: {piece.GetComponent<Piece>().m_name}");
if (args.Length == 0) return 0;
if (!Jobs.All.TryGetValue(args[0], out var job))
{
    Console.WriteLine($"Unknown job '{args[0]}'. Jobs: {string.Join(", ", Jobs.All.Keys.OrderBy(name => name))}");
    return 1;
}
foreach (string line in job()) Console.WriteLine(line);
return 0;
