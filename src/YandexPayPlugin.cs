/*
 * Wires the QR payment plugin into the front when it loads and releases it when it unloads. The
 * constructor opens the shared partial-return storage, makes sure a WPF dispatcher exists, and
 * registers the payment processor, the menu button and the notifications. It also starts a
 * background config sync and registers the cloud handler; every registration is pushed on a stack
 * that Dispose unwinds in reverse. SyncConfig exchanges the token, account key and revision with
 * the cloud and keeps whichever side has the higher revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using Resto.Front.Api.YandexPayPlugin.Models;
using Application = System.Windows.Application;
using Resto.Front.Api.YandexPayPlugin.Properties;

namespace Resto.Front.Api.YandexPayPlugin {
    [PluginLicenseModuleId(21098418)]
    public class YandexPayPlugin : IFrontPlugin {
        internal static readonly string PluginName = "Яндекс Пэй";

        private readonly Stack<IDisposable> subscriptions;
        private CloudContext cloudContext = new CloudContext();
        /// <summary>
        /// Cleared after the first reminder, so it shows at most once per plugin instance.
        /// </summary>
        private bool reminder = true;
        private bool ownUiDispatcher;

        public YandexPayPlugin() {
            Storage = new ListStorage<PartialData>("storage.json");
            InitializeUiDispatcher();
            subscriptions = new Stack<IDisposable>();

            subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Настройки плагина QR-код от Яндекс.Пэй", ConfigurePlugin));

            var payment = new YandexPayPaymentProcessor();
            subscriptions.Push(PluginContext.Operations
                .RegisterPaymentSystem(payment, true, FiscalPaymentTypeGroup.CashlessPayment));

            subscriptions.Push( PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe( NavigatingToPaymentScreen));

            // Removed items accumulate per order id: an existing entry gets the new (item, amount)
            // pairs appended and saved, and otherwise a new entry is added; ReturnPayment later
            // sends these pairs as the refund scope.
            subscriptions.Push(PluginContext.Notifications.PartialOrderItemsRemovalTypeSelected.Subscribe((ctx) => {
                PluginContext.Log.Info( "PartialOrderItemsRemovalTypeSelected" );
                PluginContext.Log.Info(JsonConvert.SerializeObject(ctx,new JsonSerializerSettings{ ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                var data = Storage.GetData( ctx.Item1 );
                if (data != null) {
                    data.returnOrderItemIdsWithAmounts.AddRange(ctx.Item2);
                    Storage.Save();
                } else {
                    Storage.AddData(new PartialData {orderId = ctx.Item1, returnOrderItemIdsWithAmounts = ctx.Item2.ToList()},true);
                }
            } ));

            subscriptions.Push(new CloudApiConnectionStatus());

            // Runs off the constructor thread because SyncConfig blocks until the cloud connection
            // reports Alive.
            Task.Run( () => {
                SyncConfig(false);
            } );

            cloudContext.Register(new YandexPay());
        }
        /// <summary>
        /// Reuses the host's WPF application when one exists; otherwise it starts one on a
        /// dedicated STA thread so that Dispatcher.Invoke calls elsewhere have a target.
        /// </summary>
        private  void InitializeUiDispatcher()
        {
            if (Application.Current != null)
                return;

            ownUiDispatcher = true;
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the application alive while no window is open,
                    // between payment windows.
                    var app = new Application {ShutdownMode = ShutdownMode.OnExplicitShutdown};

                    StartupEventHandler startupHandler = null;
                    // Startup fires once the dispatcher is running, so setting the signal there
                    // makes the constructor wait until Application.Current is usable; the handler
                    // removes itself after it fires.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;

                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                uiThreadStartedSignal.WaitOne();
            }
        }

        private  void ShutdownUiDispatcher()
        {
            // The host's own application, found at start, is left running.
            if (ownUiDispatcher)
                Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }

        /// <summary>
        /// Subscriptions are released last-in first-out, then the dispatcher is shut down and the
        /// cloud context disposed.
        /// </summary>
        public void Dispose() {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
            ShutdownUiDispatcher();
            (cloudContext as IDisposable).Dispose();
        }

        /// <summary>
        /// Окно при первом показе способов оплаты
        /// </summary>
        private void NavigatingToPaymentScreen( (IOrder Order, IPointOfSale PointOfSale, IOperationService OperationService, IViewManager ViewManager, Resto.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext OperationContext) ctx ) {
            if (reminder && Settings.Default.show_reminder) {
                reminder = false;
                PluginContext.Log.Info( "Show reminder" );
                ctx.ViewManager.ShowOkPopup( "Яндекс Пэй", "Вы можете удобно оплатить телефоном через \"QR-код от Яндекс.Пэй\", просто отсканировав QR код" );
            }
        }
        
        private void ConfigurePlugin((IViewManager, IReceiptPrinter) ctx) {
            try {
                Application.Current.Dispatcher.Invoke(() => {
                    var wnd = new SetupWindow(ctx.Item1);
                    wnd.ShowDialog();
                });
            } catch ( Exception e ) {
                PluginContext.Log.Error( e.ToString() );
            }
            
        }

        /// <summary>
        /// Blocks until the connection is Alive, with no time limit, then posts the local values
        /// and adopts the reply only if its revision is higher; every exception is logged and
        /// swallowed.
        /// </summary>
        public static void SyncConfig(bool update) {
            try {
                CloudApiConnectionStatus.Connected.WaitOne();
                // update stamps the revision with the current Unix time in seconds, so local
                // values that were just edited outrank older cloud copies.
                if (update) {
                    Settings.Default.revision = (int) DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    Settings.Default.Save();
                }

                var terminal = PluginContext.Operations.GetHostTerminal();
                KeyUpdateRequest response = new CloudApiClient().CallWeb<KeyUpdateRequest, KeyUpdateRequest>(
                    "/api/internal/yandex-pay/code", new KeyUpdateRequest() {
                        code = Settings.Default.userToken, accountKey = Settings.Default.accountKey,
                        revision = Settings.Default.revision, terminalName = terminal?.Name
                    });
                // With local revision 100, a reply of 150 replaces the token, key and revision,
                // while a reply of 100 or less leaves them as they are.
                if (response.revision > Settings.Default.revision) {
                    Settings.Default.userToken = response.code;
                    Settings.Default.accountKey = response.accountKey;
                    Settings.Default.revision = response.revision;
                    Settings.Default.Save();
                }
            }
            catch (Exception e) {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        ///ListStorage потоко безопасный поэтому статический
        /// </summary>
        public static ListStorage<PartialData> Storage { get; private set; }
    }

    public class PartialData : IStorageItem {
        public Guid orderId{ get; set; }
        /// <summary>
        /// Item ids with amounts taken from partial removals, appended over time for one order.
        /// </summary>
        public List<(Guid Id, decimal Amount)> returnOrderItemIdsWithAmounts{ get; set; }
    }
}
