// A stand-in for the Unity engine: the legacy master server's host entry; the game only declares an array
// of it and reads nothing from it.
namespace UnityEngine
{
    public sealed class HostData
    {
    }
}
