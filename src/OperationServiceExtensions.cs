using System;

using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.DralaVan
{
    internal static class OperationServiceExtensions
    {
        /// <summary>
        /// Get credentials (user, pin) for internal user of plugin.
        /// </summary>
        /// <param name="operationService"></param>
        /// <returns></returns>
        public static ICredentials GetCredentials(this IOperationService operationService)
        {
            // Authenticates with the PIN stored under the "authPin" setting.
            if (operationService == null)
                throw new ArgumentNullException(nameof(operationService));

            // Pin of the user we will use for authentication as internal user
            string pin = Helpers.ConfigurationHelper.getAppSetting("authPin");

            try
            {
                return operationService.AuthenticateByPin(pin);
            }
            catch (AuthenticationException)
            {
                var error = "Invalid pin.";

                PluginContext.Log.Warn(error);
                // A bare throw rethrows the original AuthenticationException with its stack trace
                // after the warning is logged, so callers still see the failure.
                throw;
            }
        }
    }
}
