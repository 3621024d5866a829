using System;
using System.Linq;

GameWorld.Start();
foreach (var piece in GameWorld.Registered())
    Console.WriteLine($"{piece.name}: {piece.GetComponent<Piece>().m_name}");
if (args.Length > 0) Console.WriteLine($"Job '{args[0]}' is not playable yet.");
