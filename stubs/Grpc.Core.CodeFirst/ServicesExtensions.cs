// Stand-in for the code-first hosting package for Grpc.Core servers, which is not served: binds a
// code-first service to a Grpc.Core server with protobuf-net.Grpc's binder.
using System.IO;
using Grpc.Core;
using ProtoBuf.Grpc.Configuration;

namespace ProtoBuf.Grpc.Server
{
    public static class ServicesExtensions
    {
        /// <summary>
        /// Adds every operation of the contract TService, carried out by the given instance.
        /// Returns how many operations were bound.
        /// </summary>
        public static int AddCodeFirst<TService>(this global::Grpc.Core.Server.ServiceDefinitionCollection services, TService service, BinderConfiguration binderConfiguration = null, TextWriter log = null)
            where TService : class
        {
            var builder = ServerServiceDefinition.CreateBuilder();
            var count = new CoreServerBinder(log).Bind(builder, binderConfiguration, service);
            services.Add(builder.Build());
            return count;
        }

        private sealed class CoreServerBinder : ServerBinder
        {
            private readonly TextWriter _log;

            public CoreServerBinder(TextWriter log)
            {
                _log = log;
            }

            protected override bool TryBind<TService, TRequest, TResponse>(ServiceBindContext bindContext, Method<TRequest, TResponse> method, MethodStub<TService> stub)
            {
                var builder = (ServerServiceDefinition.Builder)bindContext.State;
                switch (method.Type)
                {
                    case MethodType.Unary:
                        builder.AddMethod(method, stub.CreateDelegate<UnaryServerMethod<TRequest, TResponse>>());
                        break;
                    case MethodType.ClientStreaming:
                        builder.AddMethod(method, stub.CreateDelegate<ClientStreamingServerMethod<TRequest, TResponse>>());
                        break;
                    case MethodType.ServerStreaming:
                        builder.AddMethod(method, stub.CreateDelegate<ServerStreamingServerMethod<TRequest, TResponse>>());
                        break;
                    case MethodType.DuplexStreaming:
                        builder.AddMethod(method, stub.CreateDelegate<DuplexStreamingServerMethod<TRequest, TResponse>>());
                        break;
                    default:
                        return false;
                }
                return true;
            }

            protected override void OnWarn(string message, object[] args = null)
            {
                _log?.WriteLine(message, args ?? System.Array.Empty<object>());
            }

            protected override void OnError(string message, object[] args = null)
            {
                _log?.WriteLine(message, args ?? System.Array.Empty<object>());
            }
        }
    }
}
