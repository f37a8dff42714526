using UnityEngine;

/// <summary>
/// Does what the engine's player does: loads the scene and runs the frame loop. The command line
/// (-batchmode, -singleplayer, -nographics) is read by the game's own code.
/// </summary>
static class Program
{
    static void Main()
    {
        EngineLoop.BuildScene = Scene.Build;
        EngineLoop.BuildScene();
        EngineLoop.Run();
    }
}
