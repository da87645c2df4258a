using System.Windows.Forms;
using Xunit;

namespace Obrotro.Authentication.VirtualSmartcard.Agent.Tests
{
    public class SecurityPromptTests : StandInTest
    {
        public SecurityPromptTests(StandInFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void ShowsTheSanitizedApplicationNameAndTheCertificateName()
        {
            var application = @"C:\Program Files\Tools\sign" + "\u0007" + "\0er" + new string('x', 200) + ".exe";

            using (var prompt = MonoImageLoad.Retry(() => new SecurityPrompt(application, Fixture.Thumbprint.ToLowerInvariant())))
            {
                var message = prompt.Controls["Message"].Text;

                Assert.Contains("\"sign?er" + new string('x', 113) + "\"", message);
                Assert.Contains("\"Virtual Smartcard User\"", message);
            }
        }

        [Theory]
        [InlineData("OK", true)]
        [InlineData("Cancel", false)]
        public void ButtonsSetIsClickOk(string button, bool expected)
        {
            using (var clicker = new ConsentClicker(button))
            using (var prompt = MonoImageLoad.Retry(() => new SecurityPrompt("tool.exe", Fixture.Thumbprint)))
            {
                prompt.ShowDialog();

                Assert.Equal(expected, prompt.IsClickOk);
                Assert.Equal(1, clicker.Prompts);
            }
        }
    }
}
