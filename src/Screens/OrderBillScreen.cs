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

namespace Resto.Front.Api.DralaVan.Screens
{
    sealed class OrderBillScreen : IDisposable
    {
        private readonly CompositeDisposable subscriptions;

        public OrderBillScreen()
        {
            var subscriptions = new CompositeDisposable();

            // Button the navigate to extender keyboard
            subscriptions.Add(PluginContext.Operations.AddButtonToPaymentScreen("Scan QR", (orderBillScreenContext) => {

                (IOrder order, IOperationService operationService, IViewManager viewManager) = orderBillScreenContext;

                var popupResult = viewManager.ShowExtendedKeyboardDialog("Please scan QR from Evdaren Wallet", "", true, int.MaxValue, false, false, false, true);
                var barcode = KeyboardHelper.GetExtendedKeyboardPopupResult(popupResult);

                BarcodeOperation.ResolveBarcodeFromOrderBillScreen(barcode, operationService, viewManager, order);

            }, "M 17 38.42 L 23 38.42 L 23 60.33 C 23 68 17.83 73 10 73 C 6.58 73.102 3.232 72.002 0.54 69.89 L 1.87 65.09 C 4.156 66.856 6.983 67.774 9.87 67.69 C 14.1 67.69 16.97 64.77 16.97 60.28 L 16.97 59.84 C 15.2 61.962 12.552 63.153 9.79 63.07 C 4.4 63.07 0.79 59.3 0.79 53.59 L 0.79 38.42 L 6.79 38.42 L 6.79 52.65 C 6.617 55.568 9.032 57.983 11.95 57.81 C 14.839 57.949 17.201 55.535 17 52.65 Z M 52.52 50.5 C 52.52 58.07 47.44 63.07 39.82 63.07 C 32.2 63.07 27.08 58 27.08 50.5 C 27.08 43 32.2 38 39.82 38 C 47.41 38 52.52 42.93 52.52 50.5 Z M 39.82 57.82 C 43.7 57.82 46.31 54.93 46.31 50.53 C 46.31 46.13 43.74 43.21 39.82 43.21 C 35.9 43.21 33.3 46.13 33.3 50.53 C 33.3 54.93 35.9 57.85 39.82 57.85 Z M 16.44 0.45 L 22.44 0.45 L 22.44 22.36 C 22.44 30 17.29 35 9.48 35 C 6.057 35.117 2.701 34.027 0 31.92 L 1.32 27.12 C 3.606 28.885 6.433 29.804 9.32 29.72 C 13.55 29.72 16.41 26.8 16.41 22.31 L 16.41 21.87 C 14.646 23.984 12.012 25.173 9.26 25.1 C 3.88 25.1 0.26 21.33 0.26 15.62 L 0.26 0.45 L 6.26 0.45 L 6.26 14.68 C 6.087 17.603 8.508 20.019 11.43 19.84 C 14.325 19.992 16.698 17.572 16.49 14.68 Z M 39.28 25.1 C 31.65 25.1 26.53 20.1 26.53 12.53 C 26.53 4.96 31.65 0 39.28 0 C 46.91 0 52 5 52 12.53 C 52 20.06 46.86 25.1 39.28 25.1 Z M 39.28 19.84 C 43.15 19.84 45.76 16.93 45.76 12.53 C 45.76 8.13 43.15 5.21 39.28 5.21 C 35.41 5.21 32.75 8.13 32.75 12.53 C 32.75 16.93 35.35 19.85 39.28 19.84 Z"));

            // FrontHook for the OrderClosing event
            subscriptions.Add(PluginContext.Notifications.CashChequePrinting.Subscribe(CallbackOnClosingOrder));

            subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged));

            // Menu item to set parameters
            subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("Evdaren configuration", (walletMenu) => {

                (IViewManager viewManager, IReceiptPrinter printer) = walletMenu;

                var optionsList = new List<string> { "Auth PIN", "Client ID", "API Key", "Check connectivity" };
                var result = viewManager.ShowChooserPopup("Evdaren configuration settings", optionsList);

                // Update the settings
                switch (result)
                {
                    case 0:
                        // Update Auth Pin
                        string newPin = viewManager.ShowKeyboard("Enter new Auth PIN for plugin operations", "", true, int.MaxValue, false, false);

                        if (newPin != null)
                        {
                            ConfigurationHelper.AddOrUpdateAppSettings("authPin", newPin);
                        }
                        
                        break;

                    case 1:
                        // Update Client ID
                        string clientId = ConfigurationHelper.getAppSetting("clientId");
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

                PluginContext.Log.InfoFormat("{0} Choosen", result);


            }));

            this.subscriptions = subscriptions;
        }


        #region Reactive Callback


        private CashCheque CallbackOnClosingOrder(Guid orderId)
        {
            new EvdarenDiscountPaymentProcessor().TryRegisterBasket(orderId);
            return null; // CashCheque will not be updated
        }


        void OnOrderChanged(Data.Common.EntityChangedEventArgs<Data.Orders.IOrder> orderEventArgs)
        {
        }


        #endregion



        public void Dispose()
        {
            subscriptions.Dispose();
        }
    }
}
