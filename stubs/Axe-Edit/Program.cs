// Stand-in for Fractal Audio's Axe-Edit (the Axe-Fx II editor): it stays open a while, as a user
// editing presets would, then exits as if the user closed it. Seconds from the first argument
// or AXE_EDIT_SECONDS, 10 by default.
using System;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        int seconds;
        if (!int.TryParse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("AXE_EDIT_SECONDS"), out seconds)) seconds = 10;
        Console.WriteLine("Axe-Edit stand-in: open for " + seconds + " s.");
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        Console.WriteLine("Axe-Edit stand-in: closed.");
    }
}
