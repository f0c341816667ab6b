/*
 * Tests three PelveNor entry points without a job server. JobConfig.readArguments accepts the six
 * keys and refuses a set without company, yet still stores an extra weightport key it was given.
 * The main window, started with the test runner's own command line, writes the usage line to its
 * text box. ServerClient.getAuthFromHeaders gives null when there is no cookie and otherwise finds
 * the sk value among several Set-Cookie headers.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using PelveNor;
using Xunit;

namespace PelveNor.Tests
{
    public class ArgumentsTests
    {
        private static readonly string[] six = { "company=acme", "login=cashier", "password=secret", "url=http://127.0.0.1:1", "fiscalname=kasa1", "fiscaltype=cashalotapibridge" };

        [Fact]
        public void ReadArgumentsNeedsTheSixKeys()
        {
            Assert.True(JobConfig.readArguments(six));
            // The test expects com2 as weightPort when the arguments name no weightport.
            Assert.Equal("com2", JobConfig.weightPort);
            Assert.False(JobConfig.readArguments(six.Skip(1).Concat(new[] { "weightport=/dev/ttyS1" }).ToArray()));
            Assert.Equal("/dev/ttyS1", JobConfig.weightPort);
        }

        [Fact]
        public void WindowWithoutArgumentsSaysSoAndStartsNothing()
        {
            using (var form = new FPelveNor())
            {
                form.Show();
                // The Load handler writes through BeginInvoke, so the queued append only reaches
                // the text box once DoEvents runs the message loop; Controls[0] is tbLog, the
                // form's only control.
                Application.DoEvents();
                Assert.Equal("Потрiбнi аргументи запуску: company= login= password= url= fiscalname= fiscaltype=" + Environment.NewLine, form.Controls[0].Text);
            }
        }

        [Fact]
        public void GetAuthFromHeadersFindsTheSkCookie()
        {
            var response = new HttpResponseMessage();
            Assert.Null(ServerClient.getAuthFromHeaders(response.Headers));
            response.Headers.Add("Set-Cookie", "lang=uk; path=/");
            // The name is written SK here, so the test expects the cookie lookup to accept it in
            // upper case.
            response.Headers.Add("Set-Cookie", "SK=abc123; path=/; HttpOnly");
            Assert.Equal("abc123", ServerClient.getAuthFromHeaders(response.Headers));
        }
    }
}
