/*
 * What the tests run the plugin against: the stand-in host filling PluginContext, the stand-in
 * server on a free localhost port with the settings pointed at it, pty pairs for the serial
 * displays, and an order as the host hands it to the plugin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Resto.Front.Api.YandexPayPlugin.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.YandexPayPlugin.Tests
{
    public static class StandIns
    {
        public static readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "yandexpay-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly Host.Host Host = new Host.Host(DataDirectory);
        public static readonly YandexPayServer.Server Server = StartServer();

        private static YandexPayServer.Server StartServer()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            YandexPayServer.Server server = new YandexPayServer.Server(port);
            Settings.Default.server = server.Address;
            Settings.Default.customer_qr_url = server.Address.TrimEnd('/');
            CloudApiClient.BaseAddress = server.Address;
            Settings.Default.userToken = "test-token";
            return server;
        }

        public static string Open(string address)
        {
            return new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(address);
        }

        public static IProduct Product(string name) => new Api.Host.Product { Name = name };

        public static OrderModifierItem Modifier(string name, decimal price, decimal sum, bool deleted = false)
        {
            return new OrderModifierItem { Product = Product(name), Price = price, Amount = sum == 0 ? 1 : sum / price, ResultSum = sum, Deleted = deleted };
        }

        /// <summary>
        /// Soup x2 with a paid, a free and a deleted modifier; a deleted tea; a half-and-half pizza
        /// with a modifier on one half and a common one: 970 in all.
        /// </summary>
        public static Order Order()
        {
            Order order = new Order { Number = 1, ResultSum = 970, FullSum = 970 };
            order.Items = new List<IOrderRootItem>
            {
                new OrderProductItem
                {
                    Product = Product("Суп"), Amount = 2, ResultSum = 300,
                    AssignedModifiers = new List<IOrderModifierItem> { Modifier("Сметана", 20, 40), Modifier("Хлеб", 0, 0), Modifier("Сыр", 30, 30, true) }
                },
                new OrderProductItem { Product = Product("Чай"), ResultSum = 100, Deleted = true },
                new OrderCompoundItem
                {
                    PrimaryComponent = new OrderCompoundItemComponent
                    {
                        Product = Product("Маргарита"), ResultSum = 250,
                        Modifiers = new List<IOrderModifierItem> { Modifier("Халапеньо", 50, 50) }
                    },
                    SecondaryComponent = new OrderCompoundItemComponent { Product = Product("Пепперони"), ResultSum = 270 },
                    CommonModifiers = new List<IOrderModifierItem> { Modifier("Бортик", 60, 60) }
                }
            };
            Host.Orders[order.Id] = order;
            return order;
        }
    }

    /// <summary>
    /// A pty pair from socat: the plugin opens Port, the test reads what arrives at the device end.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process socat;
        private readonly SerialPort device;
        public readonly string Port;

        public PtyPair()
        {
            string directory = Directory.CreateDirectory(Path.Combine(StandIns.DataDirectory, Guid.NewGuid().ToString("N"))).FullName;
            Port = Path.Combine(directory, "plugin");
            string devicePath = Path.Combine(directory, "device");
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={devicePath}") { UseShellExecute = false });
            for (int i = 0; i < 50 && !(File.Exists(Port) && File.Exists(devicePath)); i++)
                Thread.Sleep(100);
            device = new SerialPort(devicePath) { ReadTimeout = 5000 };
            device.Open();
        }

        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int read = 0; read < count;)
                read += device.Read(bytes, read, count - read);
            return bytes;
        }

        public void Dispose()
        {
            device.Close();
            socat.Kill();
        }
    }
}
