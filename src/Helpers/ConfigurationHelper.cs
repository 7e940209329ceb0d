/*
 * Reads and writes plugin settings in the running executable's config file, and checks whether the
 * stored credentials are accepted by the server. Values are encrypted on every write, but only the
 * clientId, apiKey and authPin keys are decrypted on read. The connectivity check reads apiKey and
 * clientId through getAppSetting and sends a ping payment-authorization request via
 * APIOperation.postXMLData. It reports each outcome both to the plugin log and as an on-screen
 * message, and caught ConfigurationErrorsException and XmlException are reported this way instead
 * of propagating.
 */
using System;
using Resto.Front.Api.Attributes.JetBrains;
using System.Configuration;
using Resto.Front.Api.UI;
using Resto.Front.Api.DralaVan.Operations;
using System.Xml;
using System.Xml.Linq;

namespace Resto.Front.Api.DralaVan.Helpers
{
    internal class ConfigurationHelper
    {
        /// <summary>
        /// Returns null when the key is absent from appSettings; any other key than the three
        /// credential keys comes back exactly as stored.
        /// </summary>
        public static string getAppSetting(string key)
        {
            // fetch the value for this key in the config file
            var result = ConfigurationManager.AppSettings[key];

            // decrypt the value only if the requested key is present in the encryptionList
            if (result != null && (key == "clientId" || key == "apiKey" || key == "authPin") )
            {
                return EncryptionHelper.Decrypt(result);
            }
            
            return result;
        }

        public static void CheckForCredentials()
        {
            checkConnectivity();
        }

        /// <summary>
        /// Every value is encrypted before saving, whatever the key, so getAppSetting returns
        /// plaintext only for the three credential keys it decrypts.
        /// </summary>
        public static void AddOrUpdateAppSettings(string key, string value)
        {
            try
            {
                // encrypt credentials
                value = EncryptionHelper.Encrypt(value);

                // ConfigurationUserLevel.None opens the config file of the running executable, not
                // a per-user file.
                var configFile = ConfigurationManager
                    .OpenExeConfiguration(ConfigurationUserLevel.None);

                var settings = configFile.AppSettings.Settings;
                // Adds the key on first write; otherwise the existing entry is overwritten in
                // place.
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }
                configFile.Save(ConfigurationSaveMode.Modified);
                // Refreshing the section drops ConfigurationManager's cached copy, so the next
                // getAppSetting call reads the value just saved.
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException)
            {
                // Only ConfigurationErrorsException is caught here; it is logged and shown to the
                // user instead of reaching the caller.
                const string failedToSave = "Evdaren: Error writing app settings";
                PluginContext.Log.Error(failedToSave);
                PluginContext.Operations.AddErrorMessage(failedToSave, "Evdaren");
            }
        }

        public static void checkConnectivity()
        {
            // The request is a payment authorization with the fixed barcode "ping", sent with the
            // stored apiKey and clientId, so the server's reply shows whether those credentials
            // are accepted.
            var pingBarcodePayload = new XElement("service", new[]
            {
                new XElement("action", ActionTypes.PaymentAuthorization),
                new XElement("apiKey", getAppSetting("apiKey")),
                new XElement("clientId", getAppSetting("clientId")),
                new XElement("detail", new XElement("barcode", "ping"))
            });

            var authResponse = APIOperation.postXMLData(pingBarcodePayload);

            // A null reply from postXMLData is reported as a connection failure and ends the
            // check.
            if (authResponse == null)
            {
                const string failedToConnect = "Evdaren: Failed to connect to server";
                PluginContext.Log.Error(failedToConnect);
                PluginContext.Operations.AddErrorMessage(failedToConnect, "Evdaren");
                return;
            }

            // parse response
            var xmlRes = new XmlDocument();
            string messageId = null;
            try
            {
                xmlRes.LoadXml(authResponse);
                // The null-conditional leaves messageId null when the node is missing, and a
                // malformed reply throws XmlException, which is swallowed, so both cases reach the
                // same unexpected-answer branch below.
                messageId = xmlRes.DocumentElement.SelectSingleNode("/service/result/messageId")?.InnerText;
            }
            catch (XmlException)
            {
            }

            // A reply that is not XML or lacks /service/result/messageId is not the service's answer.
            if (messageId == null)
            {
                const string unexpectedAnswer = "Evdaren: Unexpected answer from server";
                PluginContext.Log.Error(unexpectedAnswer);
                PluginContext.Operations.AddErrorMessage(unexpectedAnswer, "Evdaren");
                return;
            }

            // These message ids (wrong API key, wrong client id) are treated as rejected
            // credentials; any other id counts as connected.
            if (messageId == "BPEXC_173" || messageId == "BPEXC_174")
            {
                const string invalidCreds = "Evdaren: Configured credentials are incorrect";
                PluginContext.Log.Error(invalidCreds);
                PluginContext.Operations.AddErrorMessage(invalidCreds, "Evdaren");

                return;
            }

            const string connected = "Evdaren: Connected to server";
            PluginContext.Log.Info(connected);
            PluginContext.Operations.AddNotificationMessage(connected, "Evdaren");
        }
    }
}
