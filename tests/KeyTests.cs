/*
 * Checks how the key (user token, account key and revision) moves between Settings and the
 * server's /api/internal/yandex-pay/code. The server replaces its Key only when the posted
 * revision is greater, and it answers with its Key either way. The constructor registers a
 * YandexPay with CloudContext and resets the token and account key before each test.
 */
using System;
using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.YandexPayPlugin.Properties;
using Xunit;

namespace Resto.Front.Api.YandexPayPlugin.Tests
{
    public class KeyTests : IDisposable
    {
        private readonly YandexPayServer.Server server = StandIns.Server;
        private readonly CloudApiConnectionStatus connection = new CloudApiConnectionStatus();

        public KeyTests()
        {
            new CloudContext().Register(new YandexPay());
            Settings.Default.userToken = "test-token";
            Settings.Default.accountKey = "cafe-vokzal";
        }

        [Fact]
        public void SavedKeyReachesTheCloudAndItsNewerKeyWins()
        {
            YandexPayPlugin.SyncConfig(true);
            int revision = Settings.Default.revision;
            Assert.Equal(("test-token", "cafe-vokzal", revision), ((string)server.Key["code"], (string)server.Key["accountKey"], (int)server.Key["revision"]));

            Settings.Default.userToken = "stale";
            Settings.Default.revision = 1;
            // The posted revision 1 is below the server's, so the server answers with its stored
            // key. The test expects Settings to take back "test-token" and the earlier revision.
            YandexPayPlugin.SyncConfig(false);
            Assert.Equal(("test-token", revision), (Settings.Default.userToken, Settings.Default.revision));
        }

        [Fact]
        public void NewerKeyFromTheCloudIsTaken()
        {
            new YandexPay().KeyUpdated(new KeyUpdateRequest { code = "new-token", accountKey = "cafe-sadovaya", revision = Settings.Default.revision + 10 });
            Assert.Equal(("new-token", "cafe-sadovaya"), (Settings.Default.userToken, Settings.Default.accountKey));
        }

        [Fact]
        public void OlderKeyFromTheCloudIsResent()
        {
            // The local revision is set 100 above the server's. After an update with revision 1
            // arrives, the plugin is expected to send its own key, and the server takes it as
            // newer.
            Settings.Default.revision = (int)server.Key["revision"] + 100;
            new YandexPay().KeyUpdated(new KeyUpdateRequest { code = "old-token", revision = 1 });
            Assert.Equal(("test-token", Settings.Default.revision), ((string)server.Key["code"], (int)server.Key["revision"]));
        }

        public void Dispose()
        {
            Settings.Default.userToken = "test-token";
            connection.Dispose();
        }
    }
}
