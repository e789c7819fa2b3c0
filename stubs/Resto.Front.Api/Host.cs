/*
 * Stand-in for the point-of-sale host program: a plain in-memory host that fills PluginContext for
 * the example and the tests. It logs to the console, keeps a data storage directory, orders looked
 * up by id, the plugin-menu buttons and the registered payment processor, and holds the
 * notifications as subjects that the caller fires. The printer and the popups write to the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public class Host : IOperationService, INotificationService, ILog, IIntegrationService, IViewManager, IReceiptPrinter, IPointOfSale, IUser, ITerminal
    {
        public static Host Current { get; private set; }

        private readonly string dataDirectory;
        private readonly Dictionary<string, Subject<string>> externalNotifications = new Dictionary<string, Subject<string>>();

        public readonly Dictionary<Guid, IOrder> Orders = new Dictionary<Guid, IOrder>();
        public readonly List<(string Caption, Action<(IViewManager, IReceiptPrinter)> Callback)> Buttons = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        public IPaymentProcessor PaymentProcessor { get; private set; }
        public readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> PaymentScreen = new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public readonly Subject<(Guid, IReadOnlyList<(Guid, decimal)>)> PartialRemoval = new Subject<(Guid, IReadOnlyList<(Guid, decimal)>)>();

        public Host(string dataDirectory)
        {
            this.dataDirectory = Directory.CreateDirectory(dataDirectory).FullName;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
            Current = this;
        }

        public string Name => Environment.MachineName;

        public void Notify(string name, string message) => ExternalNotification(name).OnNext(message);

        private Subject<string> ExternalNotification(string name)
        {
            lock (externalNotifications)
            {
                if (!externalNotifications.TryGetValue(name, out var subject))
                    externalNotifications[name] = subject = new Subject<string>();
                return subject;
            }
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            Buttons.Add(button);
            return Disposable.Create(() => Buttons.Remove(button));
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessPaymentsFromDifferentGroups, FiscalPaymentTypeGroup group)
        {
            PaymentProcessor = paymentProcessor;
            return Disposable.Create(() => PaymentProcessor = null);
        }

        public IObservable<string> GetExternalNotificationSubscription(string name) => ExternalNotification(name);

        public ITerminal GetHostTerminal() => this;

        public void AddWarningMessage(string message, string source) => Info($"Warning from {source}: {message}");

        public IOrder GetOrderById(Guid orderId) => Orders[orderId];

        IObservable<(IOrder Order, IPointOfSale PointOfSale, IOperationService OperationService, IViewManager ViewManager, INavigatingToPaymentScreenOperationContext OperationContext)> INotificationService.NavigatingToPaymentScreen => PaymentScreen;

        IObservable<(Guid OrderId, IReadOnlyList<(Guid Id, decimal Amount)> ItemIdsWithAmounts)> INotificationService.PartialOrderItemsRemovalTypeSelected => PartialRemoval;

        public void Info(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} INFO {message}");

        public void Error(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} ERROR {message}");

        public string GetDataStorageDirectoryPath() => dataDirectory;

        public void ShowOkPopup(string title, string message) => Info($"Popup {title}: {message}");

        public bool Print(ReceiptSlip slip)
        {
            Info("Printer: " + slip.Doc);
            return true;
        }
    }

    public class PaymentDataContext : IPaymentDataContext
    {
        private object rollbackData;

        public void SetRollbackData<T>(T data) where T : class => rollbackData = data;

        public T GetRollbackData<T>() where T : class => rollbackData as T;
    }

    public class Product : IProduct
    {
        public string Name { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public IUser Waiter { get; set; }
        public decimal ResultSum { get; set; }
        public decimal FullSum { get; set; }
        public IReadOnlyList<IOrderRootItem> Items { get; set; } = new List<IOrderRootItem>();
    }

    public class OrderProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal Amount { get; set; } = 1;
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal ResultSum { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public class OrderModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal Price { get; set; }
        public decimal ResultSum { get; set; }
        public bool Deleted { get; set; }
    }

    public class OrderCompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal Amount { get; set; } = 1;
        public bool Deleted { get; set; }
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public class OrderCompoundItemComponent : IOrderCompoundItemComponent
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal ResultSum { get; set; }
        public IReadOnlyList<IOrderModifierItem> Modifiers { get; set; } = new List<IOrderModifierItem>();
    }
}
