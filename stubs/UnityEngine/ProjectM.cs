/*
 * Stand-in for the game's client systems, only what the plug-in reads and patches: the session
 * system holds the connected server and the local character, and the chat system hands each
 * received message to AddMessage during its update. Messages and connection data come from the
 * host program that plays the game's part.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ProjectM.Shared;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM.Shared
{
    public sealed class ServerInfo
    {
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
    }
}

namespace ProjectM.Network
{
    public sealed class ClientSessionSystem : SystemBase
    {
        /// <summary>Null enquanto o cliente nao esta num servidor.</summary>
        public ServerInfo? Server { get; set; }
        public FixedString64Bytes CharacterName { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate() { }
    }
}

namespace ProjectM
{
    public sealed class ClientChatSystem : SystemBase
    {
        private readonly ConcurrentQueue<string> _incoming = new();
        private readonly List<string> _log = new();

        /// <summary>Chega pela rede; entra na janela do chat no proximo update.</summary>
        public void Receive(string text) => _incoming.Enqueue(text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            while (_incoming.TryDequeue(out var text)) AddMessage(text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddMessage(string text) => _log.Add(text);
    }
}
