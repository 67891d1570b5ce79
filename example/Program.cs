// The example host: plays MelonLoader and the game for the mod, reading commands from standard input.
using Example;

var sim = new Sim();
sim.Start(args.Length > 0 ? args[0] : null);
string line;
while ((line = Console.ReadLine()) != null)
{
    string output = sim.Run(line);
    if (output.Length > 0) Console.WriteLine(output);
    if (sim.Quit) break;
}
