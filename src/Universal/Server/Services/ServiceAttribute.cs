using System;
using Microsoft.Extensions.DependencyInjection;

namespace Universal.Server.Services
{
    /// <summary>
    /// Registers a class as the implementation of a service, with its lifetime and whether it is
    /// also served over gRPC.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public ServiceAttribute(Type serviceType, ServiceLifetime lifetime, bool grpc = false)
        {
            ServiceType = serviceType;
            Lifetime = lifetime;
            Grpc = grpc;
        }

        public Type ServiceType { get; }
        public ServiceLifetime Lifetime { get; }
        public bool Grpc { get; }
    }
}
