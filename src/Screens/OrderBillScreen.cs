/*
 * Adds the plugin's cashier-facing entry points and order hooks: a payment-screen button that
 * reads a scanned Evdaren QR code and hands it to barcode handling, a plugins-menu entry for
 * editing the stored Evdaren settings, and subscriptions to cheque printing and order changes.
 * Every registration goes into one CompositeDisposable, so disposing the screen removes them
 * together.
 */
using System;
using System.Reactive.Disposables;
using System.Collections.Generic;

using Resto.Front.Api.DralaVan.PaymentProcessors;
using Resto.Front.Api.DralaVan.Helpers;
using Resto.Front.Api.DralaVan.Operations;
using System.Reactive.Linq;

using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Resto.Front.Api.DralaVan.Listeners;
using Resto.Front.Api.DralaVan.Constants;

namespace Resto.Front.Api.DralaVan.Screens
{
    sealed class OrderBillScreen : IDisposable
    {
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        public OrderBillScreen()
        {
            // Button the navigate to extender keyboard
            subscriptions.Add(PluginContext.Operations.AddButtonToPaymentScreen("Scan QR", (orderBillScreenContext) => {

                (IOrder order, IOperationService operationService, IViewManager viewManager) = orderBillScreenContext;

                // The scan is entered through the extended keyboard dialog, and KeyboardHelper
                // turns its result into the barcode string that is passed on with the current
                // order.
                var popupResult = viewManager.ShowExtendedKeyboardDialog("Please scan QR from Evdaren Wallet", "", true, int.MaxValue, false, false, false, true);
                var barcode = KeyboardHelper.GetExtendedKeyboardPopupResult(popupResult);

                BarcodeOperation.ResolveBarcodeFromOrderBillScreen(barcode, operationService, viewManager, order);

            }, LogoConstant.logoIcon));

            // FrontHook for the OrderClosing event
            subscriptions.Add(PluginContext.Notifications.CashChequePrinting.Subscribe(CallbackOnClosingOrder));

            subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged));

            // Menu item to set parameters
            subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("Evdaren configuration", (walletMenu) => {

                (IViewManager viewManager, IReceiptPrinter printer) = walletMenu;

                // The chooser returns the index of the picked option, so the case numbers below
                // follow this list's order, and reordering the list means renumbering the cases.
                var optionsList = new List<string> { "Auth PIN", "Client ID", "API Key", "Check connectivity" };
                var result = viewManager.ShowChooserPopup("Evdaren configuration settings", optionsList);

                // Update the settings
                switch (result)
                {
                    case 0:
                        // Update Auth Pin
                        string newPin = viewManager.ShowKeyboard("Enter new Auth PIN for plugin operations", "", true, int.MaxValue, false, false);

                        // A null from the keyboard means the cashier cancelled, so the stored
                        // setting is left as it was.
                        if (newPin != null)
                        {
                            ConfigurationHelper.AddOrUpdateAppSettings("authPin", newPin);
                        }
                        
                        break;

                    case 1:
                        // Update Client ID
                        string clientId = ConfigurationHelper.getAppSetting("clientId");
                        // The current client ID is offered as the starting text only when it is
                        // non-empty.
                        string newClientId = viewManager.ShowKeyboard("Enter Client ID", (clientId.Length > 0) ? clientId : null, true, int.MaxValue, false, false);

                        if (newClientId != null)
                        {
                            ConfigurationHelper.AddOrUpdateAppSettings("clientId", newClientId);
                        }

                        break;

                    case 2:
                        // Update API Key
                        string apiKey = ConfigurationHelper.getAppSetting("apiKey");
                        string newApiKey = viewManager.ShowKeyboard("Enter new API Key", apiKey, true, int.MaxValue, false, true); 

                        if (newApiKey != null)
                        {
                            ConfigurationHelper.AddOrUpdateAppSettings("apiKey", newApiKey);
                        }

                        break;

                    case 3:
                        // Checks the connectivity
                        ConfigurationHelper.checkConnectivity();
                        break;
                }

                // Any index outside 0 to 3 changes nothing and is only logged.
                PluginContext.Log.InfoFormat("{0} Choosen", result);


            }));
        }


        #region Reactive Callback


        /// <summary>
        /// Runs as each cash cheque is printed. A new discount processor is created per call, and
        /// it registers the basket only when the order has no Evdaren payment and its external data
        /// flags it for registration.
        /// </summary>
        private CashCheque CallbackOnClosingOrder(Guid orderId)
        {
            new EvdarenDiscountPaymentProcessor().TryRegisterBasket(orderId);
            return null; // CashCheque will not be updated
        }


        void OnOrderChanged(Data.Common.EntityChangedEventArgs<Data.Orders.IOrder> orderEventArgs)
        {
        }


        #endregion



        /// <summary>
        /// Disposing the composite removes the buttons and notification subscriptions at once;
        /// DralaVan calls this through its subscription stack at shutdown.
        /// </summary>
        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
