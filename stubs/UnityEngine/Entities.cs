/*
 * Stand-in for Unity.Entities and Unity.Collections: named worlds that hold managed systems and
 * update them in the order they were created, and the fixed-size string the game keeps names in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Unity.Entities
{
    public sealed class World : IDisposable
    {
        private static readonly List<World> _all = new();
        private readonly List<SystemBase> _systems = new();

        public World(string name)
        {
            Name = name;
            _all.Add(this);
        }

        public static IReadOnlyList<World> All => _all;

        public string Name { get; }

        public T CreateSystemManaged<T>() where T : SystemBase, new()
        {
            var s = new T { World = this };
            _systems.Add(s);
            return s;
        }

        public T? GetExistingSystemManaged<T>() where T : SystemBase => _systems.OfType<T>().FirstOrDefault();

        public void Update()
        {
            foreach (var s in _systems) s.Update();
        }

        public void Dispose() => _all.Remove(this);
    }

    public abstract class SystemBase
    {
        public World World { get; internal set; } = null!;

        public void Update() => OnUpdate();

        // Sem inline: o jogo chama os sistemas por ponteiro, e os patches precisam do metodo inteiro.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnUpdate() { }
    }
}

namespace Unity.Collections
{
    /// <summary>Texto de ate 61 bytes UTF-8; o que passa disso e cortado.</summary>
    public readonly struct FixedString64Bytes
    {
        private readonly string? _value;

        public FixedString64Bytes(string value)
        {
            while (Encoding.UTF8.GetByteCount(value) > 61) value = value[..^1];
            _value = value;
        }

        public static implicit operator FixedString64Bytes(string value) => new FixedString64Bytes(value);

        public override string ToString() => _value ?? "";
    }
}
