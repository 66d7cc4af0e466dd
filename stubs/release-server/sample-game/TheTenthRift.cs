// Stand-in for the game client TheTenthRift.exe, which is not rebuilt here: it prints the arguments it was started with.
using System;

static class TheTenthRift
{
    static void Main(string[] args) { Console.WriteLine("The Tenth Rift stand-in started with: " + string.Join(" ", args)); }
}
