using BepInEx;

namespace BagOHeim.Example
{
    internal static class Program
    {
        // Starts the world with the plug-in, then plays one action a line until quit or the input ends.
        private static void Main(string[] args)
        {
            Host host = Host.Start(args.Length > 0 ? args[0] : Paths.ConfigPath);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (System.Console.IsInputRedirected)
                {
                    System.Console.WriteLine("> " + line);
                }
                host.Do(line);
                if (line.Trim() == "quit")
                {
                    return;
                }
            }
        }
    }
}
