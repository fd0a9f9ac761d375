// Stand-in for the game client WELVEREN.exe (the real game can't be had here): it appends a line with its
// working folder and arguments to started.log in its working folder and exits. stubs/run compiles it with mcs
// into the published client.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        File.AppendAllText("started.log", Environment.CurrentDirectory + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
