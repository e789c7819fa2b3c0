/*
 * Keeps the plugin's stored credentials in step with the cloud and tracks whether the cloud
 * connection is up. KeyUpdated receives values pushed by the cloud and keeps or rejects them by
 * revision. CloudApiConnectionStatus turns connection notifications into the shared Connected wait
 * handle, which SyncConfig waits on before it calls the cloud.
 */
using System;
using System.Threading;
using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.YandexPayPlugin.Properties;

namespace Resto.Front.Api.YandexPayPlugin {
    public class YandexPay {
        [CloudOperation]
        public void KeyUpdated(KeyUpdateRequest request) {
            // Only the account name, revision and terminal name are logged; code and accountKey
            // are left out of the serialized object.
            PluginContext.Log.Info( "KeyUpdated\r\n" + Newtonsoft.Json.JsonConvert.SerializeObject( new { request.accountName, request.revision, request.terminalName } ) );
            // A higher revision wins: with 100 stored, a request carrying 120 replaces the token,
            // key and revision, while an equal revision changes nothing.
            if (request.revision > Settings.Default.revision) {
                Settings.Default.userToken = request.code;
                Settings.Default.accountKey = request.accountKey;
                Settings.Default.revision = request.revision;
                Settings.Default.Save();
            }
            
            // SyncConfig(false) resends the local values without bumping the revision, so they
            // stay the newer copy.
            if (request.revision < Settings.Default.revision) {
                //если апишка вернула данные ниже текущих значит произошла ошибка и надо их перепослать
                YandexPayPlugin.SyncConfig(false);
            }
            
        }
    }

    public class KeyUpdateRequest {
        public string code { get; set; }
        public string accountKey { get; set; }
        public string accountName { get; set; }
        public int revision { get; set; }
        public string terminalName { get; set; }
        
    }
    public class CloudApiConnectionStatus : IObserver<string>, IDisposable
    {
        /// <summary>
        /// Manual reset, so once set it stays signalled for every waiter until an "Inactive" status
        /// resets it.
        /// </summary>
        public static readonly EventWaitHandle Connected = new EventWaitHandle(false, EventResetMode.ManualReset);
        private const string CloudApiConnectionStatusNotificationSubscriptionName = "CloudApiConnectionStatus";
        private IDisposable subscription;
        public static string CurrentStatus { get; set; }

        public CloudApiConnectionStatus()
        {
            subscription = PluginContext.Operations.GetExternalNotificationSubscription(CloudApiConnectionStatusNotificationSubscriptionName).Subscribe(this);
        }

        public void OnNext(string message)
        {
            // Repeated statuses are ignored, so each change is logged once; an unknown status is
            // still stored as current before the error is logged.
            if (message == CurrentStatus)
            {
                return;
            }
            CurrentStatus = message;
            switch (message)
            {
                case "Alive":
                    PluginContext.Log.Info("Cloud api connection status is \"Alive\".");
                    Connected.Set();
                    break;
                case "Inactive":
                    PluginContext.Log.Info("Cloud api connection status is \"Inactive\".");
                    Connected.Reset();
                    break;
                default:
                    PluginContext.Log.Error("Unknown status of " + CloudApiConnectionStatusNotificationSubscriptionName + " Notification Subscription - \"" + message + "\".");
                    break;
            }
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        public void Dispose()
        {
            subscription.Dispose();
        }
    }
}
