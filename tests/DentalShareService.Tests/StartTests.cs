/*
 * Checks the console-mode lifecycle: the service starts and logs its status, refuses to run a
 * second copy on the same settings, and stops on ENTER, after which its pipe no longer accepts
 * connections.
 */
using System.ServiceModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DentalShareService.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConsoleModeServesThePipeUntilEnterAndRunsOnlyOnce()
        {
            using (var env = new TestEnvironment())
            {
                env.StartService();
                Assert.True(env.Client.IsAlive());
                Assert.Contains("ServiceStatus Service=dentalshareService Status=Starting", env.Log);
                Assert.Contains("ServiceStatus Service=dentalshareService Status=Started", env.Log);

                // The second copy ends with exit code 255 while the first keeps answering on its
                // pipe.
                Assert.Equal(255, env.RunSecondService());
                Assert.Contains("An other dentalshare client is already running!", env.Log);
                Assert.True(env.Client.IsAlive());

                Assert.Equal(0, env.StopService());
                var e = Assert.Throws<EndpointNotFoundException>(() => env.Client.IsAlive());
                Assert.Contains("Cannot connect", e.Message);
            }
        }
    }
}
