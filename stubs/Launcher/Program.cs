// Stand-in for a game's own launcher, an outside program that isn't rebuilt here. When started, it
// appends one line with its own file name to launcher-started.log in its working directory, and ends.
using System;
using System.IO;
using System.Reflection;

internal static class Program
{
    private static void Main()
    {
        File.AppendAllText("launcher-started.log", Path.GetFileName(Assembly.GetEntryAssembly().Location) + Environment.NewLine);
    }
}
