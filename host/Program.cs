using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Does what the engine's player does: loads the scene and runs the frame loop. The command line
/// (-batchmode, -singleplayer, -nographics) is read by the game's own code.
/// </summary>
static class Program
{
    static void Main()
    {
        // A batch-mode player has no keyboard, so the console stays the client's (a singleplayer
        // server is started on the client's console)
        if (Environment.GetCommandLineArgs().Contains("-batchmode"))
        {
            Console.SetIn(TextReader.Null);
        }

        EngineLoop.BuildScene = Scene.Build;
        EngineLoop.BuildScene();
        EngineLoop.Run();
    }
}
