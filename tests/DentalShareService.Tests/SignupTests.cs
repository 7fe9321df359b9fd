/*
 * Submits signup forms through the service and checks the number it answers for each case, then
 * checks that SelectDongle accepts an id and faults on an empty one.
 */
using System.ServiceModel;
using DentalShareServiceInterface;
using Xunit;

namespace DentalShareService.Tests
{
    public class SignupTests
    {
        private static SignupInformation Form(string group, string login, string password, string email)
        {
            return new SignupInformation { Group = group, Login = login, Password = password, Name = "Carol", Email = email };
        }

        [Fact]
        public void SignupAnswersThePortalsCodesAndSelectDongleTakesAnId()
        {
            using (var env = new TestEnvironment())
            {
                env.StartService();
                var client = env.Client;

                // A new login answers 0 and can log in at once; the same form again answers 4, a
                // password equal to the login answers 5, an unknown group answers 2 and an email
                // without '@' answers 12.
                Assert.Equal(0, client.SignupNewUser(Form("lab", "carol", "carol2024", "carol@lab.example")));
                Assert.True(client.Login("carol", "lab", "carol2024"));
                Assert.Equal(4, client.SignupNewUser(Form("lab", "carol", "carol2024", "carol@lab.example")));
                Assert.Equal(5, client.SignupNewUser(Form("lab", "dave", "dave", "dave@lab.example")));
                Assert.Equal(2, client.SignupNewUser(Form("nogroup", "dave", "dave2024", "dave@lab.example")));
                Assert.Equal(12, client.SignupNewUser(Form("lab", "dave", "dave2024", "dave-at-lab")));

                // Once the server is down, a signup answers 1 rather than faulting.
                env.StopServer();
                Assert.Equal(1, client.SignupNewUser(Form("lab", "erin", "erin2024", "erin@lab.example")));

                Assert.True(client.SelectDongle("DONGLE-0815"));
                Assert.ThrowsAny<FaultException>(() => client.SelectDongle(""));
            }
        }
    }
}
