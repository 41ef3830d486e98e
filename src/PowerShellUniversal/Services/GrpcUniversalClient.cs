using Grpc.Core;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using Universal.Server.Services;

namespace PowerShellUniversal.Services
{
    public static class GrpcUniversalClient
    {
        /// <summary>
        /// Opens a channel to the server on this machine and returns a client that forwards every
        /// call over it.
        /// </summary>
        public static ClientServiceRedirect GetClient(int port)
        {
            var channel = new Channel($"localhost:{port}", ChannelCredentials.Insecure, new[]
            {
                // Unlimited message size since this channel only ever reaches the local server
                new ChannelOption("grpc.max_receive_message_length", -1),
                new ChannelOption("grpc.max_send_message_length", -1)
            });
            var factory = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));
            var service = channel.CreateGrpcService<IClientGrpc>(factory);
            return new ClientServiceRedirect(channel, service, factory, port);
        }
    }
}
