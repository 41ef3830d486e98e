using System;
using System.IO;
using WCF.Simple;
using Xunit;

namespace WcfSimple.Tests
{
    public class SimpleServiceTests
    {
        [Fact]
        public void ReturnSomethingEchoesAndPrintsTheAnswer()
        {
            var output = new StringWriter();
            var original = Console.Out;
            Console.SetOut(output);
            try
            {
                var answer = new SimpleService().ReturnSomething("Hallo");

                Assert.Equal("Echo vom WCF Service: 'Hallo'", answer);
                Assert.Contains("Antwort: Echo vom WCF Service: 'Hallo'", output.ToString());
            }
            finally
            {
                Console.SetOut(original);
            }
        }
    }
}
