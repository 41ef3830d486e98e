using System;
using System.Reflection;
using ProtoBuf.Grpc.Configuration;

namespace Universal.Server.Services
{
    /// <summary>
    /// Treats every interface as a service named after its full type name, and each of its methods
    /// as an operation under the method's own name, so contracts need no attributes.
    /// </summary>
    public class UniversalServiceBinder : ServiceBinder
    {
        public override bool IsServiceContract(Type contractType, out string name)
        {
            if (!contractType.IsInterface)
            {
                name = null;
                return false;
            }

            name = contractType.FullName;
            return true;
        }

        public override bool IsOperationContract(MethodInfo method, out string name)
        {
            name = method.Name;
            return true;
        }
    }
}
