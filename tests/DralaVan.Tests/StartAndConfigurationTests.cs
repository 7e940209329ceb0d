/*
 * Checks how the plug-in starts and stops against the till. Covers what it registers, the
 * connectivity check on start, how it handles a reply that is not the service's, and how the
 * configuration menu writes encrypted credentials to the test executable's configuration file.
 */
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Resto.Front.Api.DralaVan.Helpers;
using Xunit;

namespace DralaVan.Tests
{
    public class StartAndConfigurationTests : TillTest
    {
        [Fact]
        public void StartRegistersWhatTheLicenceAllowsAndChecksConnectivity_DisposeRemovesIt()
        {
            Start();

            // The till refuses the licence check twice; start still goes on to add the button and
            // the menu entry.
            Assert.Equal(2, Regex.Matches(Log.ToString(), "WARN  Licence module 21016318 is not licensed").Count);
            Assert.DoesNotContain("not found", Output.ToString());
            Assert.Contains("Scan QR", Till.PaymentScreenButtons.Keys);
            Assert.Contains("Evdaren configuration", Till.PluginsMenu.Keys);
            Assert.Contains("[notification] Evdaren: Evdaren: Connected to server", Output.ToString());

            // Disposing the plug-in removes both registrations and logs the stop.
            Dispose();
            Assert.Empty(Till.PaymentScreenButtons);
            Assert.Empty(Till.PluginsMenu);
            Assert.Contains("DralaVan Plugin stopped", Log.ToString());
        }

        [Fact]
        public void StartReportsAReplyThatIsNotTheServicesAnswerAndGoesOn()
        {
            // The shared server is stopped so the HttpListener can take the same endpoint prefix;
            // finally closes the listener and restarts the server for later tests.
            Server.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(ConfigurationManager.AppSettings["apiEndpoint"]);
            listener.Start();
            try
            {
                // BeginGetContext is called once, so only the first request gets this HTML page.
                listener.BeginGetContext(result =>
                {
                    var response = listener.EndGetContext(result).Response;
                    var page = Encoding.UTF8.GetBytes("<html>maintenance</html>");
                    response.OutputStream.Write(page, 0, page.Length);
                    response.Close();
                }, null);
                Start();
            }
            finally
            {
                listener.Close();
                Server.Start();
            }

            // The odd reply is shown as an error, but the button is still registered.
            Assert.Contains("[error] Evdaren: Evdaren: Unexpected answer from server", Output.ToString());
            Assert.Contains("Scan QR", Till.PaymentScreenButtons.Keys);
        }

        [Fact]
        public void ConfigurationMenuChecksConnectivityAndSavesTheCredentialsEncrypted()
        {
            // The menu writes to this file, so its text is kept and written back in finally.
            var path = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            var original = File.ReadAllText(path);
            try
            {
                // Answers: the first menu run chooses "Check connectivity"; each later run picks a
                // setting and then gives its new value.
                Start("Check connectivity", "Client ID", "client-2", "API Key", "key-2", "Auth PIN", "4321");
                Type("menu Evdaren configuration");
                // One "Connected" message comes from start, the other from the menu check.
                Assert.Equal(2, Regex.Matches(Output.ToString(), "Evdaren: Connected to server").Count);

                Type("menu Evdaren configuration", "menu Evdaren configuration", "menu Evdaren configuration");
                var settings = XDocument.Load(path).Root.Element("appSettings").Elements("add");
                string Saved(string key) => (string)settings.Single(e => (string)e.Attribute("key") == key).Attribute("value");
                Assert.Equal("client-2", EncryptionHelper.Decrypt(Saved("clientId")));
                Assert.Equal("key-2", EncryptionHelper.Decrypt(Saved("apiKey")));
                Assert.Equal("4321", EncryptionHelper.Decrypt(Saved("authPin")));
                // The stored PIN is not the plain text, yet it decrypts back to it.
                Assert.NotEqual("4321", Saved("authPin"));
            }
            finally
            {
                File.WriteAllText(path, original);
            }
        }
    }
}
