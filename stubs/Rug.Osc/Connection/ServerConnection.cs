// Stand-in for the OSC library's server connection: listens for UDP datagrams on the listen
// address and port, and hands every packet read from them to its address manager.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Rug.Osc.Connection
{
    /// <summary>
    /// This stand-in only listens and sends nothing, so the broadcast address and port are not kept.
    /// </summary>
    public class NetworkConnectionInfo
    {
        public string Name { get; }

        public IPAddress ListenAddress { get; }

        public int ListenPort { get; }

        public NetworkConnectionInfo(string name, IPAddress listenAddress, IPAddress broadcastAddress, int listenPort, int sendPort)
        {
            this.Name = name;
            this.ListenAddress = listenAddress;
            this.ListenPort = listenPort;
        }
    }

    public class ServerConnection : IDisposable
    {
        private readonly IReporter reporter;
        private readonly NetworkConnectionInfo info;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private UdpClient client;
        private Task receiving;

        public OscAddressManager OscAddressManager { get; } = new OscAddressManager();

        public ServerConnection(IReporter reporter, NetworkConnectionInfo info)
        {
            this.reporter = reporter;
            this.info = info;
        }

        public void Connect()
        {
            client = new UdpClient(new IPEndPoint(info.ListenAddress, info.ListenPort));
            receiving = Task.Run(Receive);
        }

        private async Task Receive()
        {
            while (true)
            {
                UdpReceiveResult result;

                try
                {
                    result = await client.ReceiveAsync(cancel.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                try
                {
                    OscAddressManager.Invoke(OscPacket.Read(result.Buffer, 0, result.Buffer.Length, result.RemoteEndPoint));
                }
                catch (Exception ex)
                {
                    reporter.OnException("Packet from " + result.RemoteEndPoint + " (" + info.Name + ")", ex);
                }
            }
        }

        public void Dispose()
        {
            cancel.Cancel();
            receiving?.Wait();
            client?.Dispose();
            cancel.Dispose();
        }
    }
}
