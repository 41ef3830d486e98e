/*
 * Reads where the player is from the game's client world: the local character's name and the
 * connected server's name and address. ReadServer looks at the game at most every five seconds and
 * keeps the values in between; with no client session they are empty.
 */
using ProjectM.Network;
using Unity.Entities;

namespace VRHost;

internal static class GameInfo
{
    internal static string Character { get; private set; } = "";
    internal static string ServerName { get; private set; } = "";
    internal static string ServerAddress { get; private set; } = "";

    private static float _nextRead;

    internal static void ReadServer(float now)
    {
        if (now < _nextRead) return;
        _nextRead = now + 5f;
        var session = World.All.Select(w => w.GetExistingSystemManaged<ClientSessionSystem>()).FirstOrDefault(s => s != null);
        Character = session?.CharacterName.ToString() ?? "";
        ServerName = session?.Server?.Name ?? "";
        ServerAddress = session?.Server?.Address ?? "";
    }
}
