using System;
using System.Threading.Tasks;
using host;

namespace AgentHost
{
    /// <summary>
    /// Starts the test agent: AgentHost &lt;test service port&gt; &lt;server port&gt;.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out var testServicePort) || !int.TryParse(args[1], out var universalPort))
            {
                Console.Error.WriteLine("Usage: AgentHost <test service port> <server port>");
                return 1;
            }

            var logger = new ConsoleLogger();
            var service = TestExecutionService.StartServer(testServicePort, universalPort, logger);
            await service.WaitForTest();
            return 0;
        }
    }
}
