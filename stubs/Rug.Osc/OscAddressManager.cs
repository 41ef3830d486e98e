// Stand-in for the OSC library's address manager: hands each received message to the handler
// attached to its address, and raises UnknownAddress for a message whose address has none.
using System;
using System.Collections.Generic;

namespace Rug.Osc
{
    public class UnknownAddressEventArgs : EventArgs
    {
        public OscPacket Packet { get; }

        public UnknownAddressEventArgs(OscPacket packet)
        {
            this.Packet = packet;
        }
    }

    public class OscAddressManager
    {
        private readonly Dictionary<string, Action<OscMessage>> handlers = new Dictionary<string, Action<OscMessage>>();

        public event EventHandler<UnknownAddressEventArgs> UnknownAddress;

        public void Attach(string address, Action<OscMessage> handler)
        {
            lock (handlers)
            {
                handlers[address] = handler;
            }
        }

        /// <summary>
        /// A bundle is handed on one contained packet at a time.
        /// </summary>
        public void Invoke(OscPacket packet)
        {
            if (packet is OscBundle)
            {
                foreach (OscPacket inner in (OscBundle)packet)
                {
                    Invoke(inner);
                }

                return;
            }

            OscMessage message = (OscMessage)packet;
            Action<OscMessage> handler;

            lock (handlers)
            {
                handlers.TryGetValue(message.Address, out handler);
            }

            if (handler != null)
            {
                handler(message);
            }
            else
            {
                UnknownAddress?.Invoke(this, new UnknownAddressEventArgs(message));
            }
        }
    }
}
