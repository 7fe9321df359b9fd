/*
 * Drives one service and server pair through login, the target-user listing and property fetches,
 * then stops the server to see how the service reports its loss. Every call goes through the
 * service's pipe client, and the service reaches the server at the HTTP address written into its
 * config.
 */
using System.Linq;
using System.ServiceModel;
using Xunit;

namespace DentalShareService.Tests
{
    public class ServerCommunicationTests
    {
        [Fact]
        public void LoginTargetUsersAndPropertiesComeFromTheServer()
        {
            using (var env = new TestEnvironment())
            {
                env.StartService();
                var client = env.Client;

                Assert.False(client.Login("alice", "lab", "wrong"));
                Assert.True(client.Login("alice", "lab", "alice123"));
                Assert.Contains("Setting MaxRetryLevel = 3", env.Log);

                var bob = Assert.Single(client.ListTargetUsers("alice", "lab", "alice123"));
                Assert.Equal("bob@clinic", bob.UserName);
                Assert.NotEmpty(bob.Services);
                Assert.Equal("openingHours", Assert.Single(bob.PropertyInfo).PropertyName);
                // Unlike Login, which answers false on a bad password, ListTargetUsers reports the
                // bad password as a fault.
                Assert.Equal("Authentication failed",
                    Assert.ThrowsAny<FaultException>(() => client.ListTargetUsers("alice", "lab", "wrong")).Message);

                var property = client.GetUserProperty("alice", "lab", "alice123", "bob@clinic", "openingHours");
                Assert.Equal("Mon-Fri 8-17", property.Content);
                Assert.Equal(bob.PropertyInfo[0].Hash, property.Hash);
                Assert.Contains("'foo'", Assert.ThrowsAny<FaultException>(
                    () => client.GetUserProperty("alice", "lab", "alice123", "bob@clinic", "foo")).Message);
                // The recipient "bob" has no domain part, and the format error is reported instead
                // of the unknown property 'foo', so the name is checked first.
                Assert.Equal("Invalid UserName format", Assert.ThrowsAny<FaultException>(
                    () => client.GetUserProperty("alice", "lab", "alice123", "bob", "foo")).Message);

                // With the server process killed, Login faults instead of answering false.
                env.StopServer();
                Assert.Equal("Dentalshare server is unreachable",
                    Assert.ThrowsAny<FaultException>(() => client.Login("alice", "lab", "alice123")).Message);
            }
        }
    }
}
