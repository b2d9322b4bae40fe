// Stand-in for the game client S4Client.exe, which cannot be had here: it writes the arguments it
// was started with, one a line, to S4Client.args.txt beside itself, and exits.
File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "S4Client.args.txt"), args);
