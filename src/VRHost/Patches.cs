/*
 * Harmony patches that hand the game's events to the modules: every chat message the client adds
 * goes to their OnChat, and every update of the client session system hands its world to their
 * ObserveWorld. HostPlugin applies them with PatchAll and removes them on Unload.
 */
using HarmonyLib;
using ProjectM;
using ProjectM.Network;

namespace VRHost;

[HarmonyPatch(typeof(ClientChatSystem), nameof(ClientChatSystem.AddMessage))]
internal static class ChatPatch
{
    private static void Postfix(string text) => ModuleRuntime.OnChat(text);
}

[HarmonyPatch(typeof(ClientSessionSystem), "OnUpdate")]
internal static class WorldPatch
{
    private static void Postfix(ClientSessionSystem __instance) => ModuleRuntime.ObserveWorld(__instance.World);
}
