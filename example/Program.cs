// The example: the stand-in world with the plugin loaded, driven by lines typed on standard input
// (wait 1, press F11, screen, where, swarm ?, ...). See stubs/Host/Host.cs for every line it takes.
using System;

World.Build();
var host = new Host(Console.Out);
host.Load(typeof(DeskSwarm.Plugin));
string line;
while ((line = Console.ReadLine()) != null) host.Line(line);
