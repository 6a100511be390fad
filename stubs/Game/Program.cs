// The start: dotnet run --project stubs/Game -- <game folder> <character name>
// Each line of standard input is what the player does (see Host.Handle); #quit or the end of
// input quits. About 30 frames run each second.
using System.Collections.Concurrent;
using System.Threading;
using TerraChat.Game;

if (args.Length < 2)
{
    System.Console.Error.WriteLine("usage: <game folder> <character name>");
    return 2;
}
BlockingCollection<string> lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = System.Console.ReadLine()) != null && line != "#quit")
        lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();
using (Host host = new Host(args[0], string.Join(" ", args, 1, args.Length - 1), System.Console.Out))
{
    while (!lines.IsCompleted)
    {
        if (lines.TryTake(out string line))
        {
            try { host.Handle(line); }
            catch (System.Exception e) when (e is System.ArgumentException || e is System.FormatException || e is System.IndexOutOfRangeException)
            {
                System.Console.WriteLine("# " + e.Message);
            }
        }
        else
            host.Frame();
        Thread.Sleep(33);
    }
}
return 0;
