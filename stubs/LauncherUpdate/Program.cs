// Stand-in for LauncherUpdate.dll, the game's real update module, which talks to the game's servers
// and is not part of this project: it names the launcher folder it was given and returns 0.
using System;

public class Program
{
    public static int Main(string[] args)
    {
        Console.WriteLine("LauncherUpdate: launcher folder " + args[1]);
        return 0;
    }
}
