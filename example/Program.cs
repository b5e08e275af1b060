using System;
using Example;

// Start: dotnet run --project example -- [--config <folder>]
// Each stdin line is a console command (cal list, cal add ...) or a host action:
//   key F9 | type <date|time|title|place> <text> | click <button> | wait <seconds>
//   join <name> | as <name> | set <Section> <Key> <value> | quit
string config = "BepInEx/config";
for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--config") config = args[i + 1];
using (Host host = new Host(config))
{
    Show(host);
    string line;
    while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    {
        if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
        Console.WriteLine("> " + line);
        host.Line(line);
        Show(host);
    }
}

static void Show(Host host)
{
    string screen = host.NewScreen();
    if (screen != null) Console.WriteLine("--- screen ---\n" + screen + "\n--------------");
}
