/*
 * The host's part, and no more, through the stand-in host of stubs/Resto.Front.Api: it loads the
 * plugin, opens its settings, goes to the payment screen, takes a payment by QR code, returns part
 * of it and unloads the plugin. Start the stand-in server first, and open the QR address that the
 * log prints to pay as the customer. The plugin shows WPF windows, so this runs where WPF does;
 * under Mono it stops where the plugin starts its WPF UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Host host = new Host(Path.Combine(Path.GetTempPath(), "yandexpay-example"));
            Order order = new Order
            {
                Number = 1, ResultSum = 450, FullSum = 450, Waiter = host,
                Items = new List<IOrderRootItem>
                {
                    new OrderProductItem { Product = new Product { Name = "Борщ" }, ResultSum = 300 },
                    new OrderProductItem { Product = new Product { Name = "Морс" }, Amount = 2, ResultSum = 150 }
                }
            };
            host.Orders[order.Id] = order;

            // Loading the plugin also registers its cloud context, which reports the connection.
            var plugin = new Resto.Front.Api.YandexPayPlugin.YandexPayPlugin();
            host.Buttons[0].Callback((host, host));
            host.PaymentScreen.OnNext((order, host, host, host, null));

            PaymentDataContext payment = new PaymentDataContext();
            host.PaymentProcessor.Pay(order.ResultSum, order, null, Guid.NewGuid(), host, host, host, host, host, payment);
            host.PartialRemoval.OnNext((order.Id, new List<(Guid, decimal)> { (order.Items[1].Id, 1) }));
            host.PaymentProcessor.ReturnPayment(75, order.Id, Guid.Empty, Guid.NewGuid(), host, host, host, host, payment);

            plugin.Dispose();
        }
    }
}
