/*
 * Stand-in for the host's cloud API client (Resto.Front.Api.CloudApi.Client). The cloud is a
 * server that commands other machines, so this is plain: Register reports the connection to the
 * host's "CloudApiConnectionStatus" notification, and CallWeb posts JSON to BaseAddress, which
 * points at the stand-in server on this machine.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Resto.Front.Api.CloudApi.Client
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CloudOperationAttribute : Attribute { }

    public class CloudContext : IDisposable
    {
        private const string StatusNotification = "CloudApiConnectionStatus";

        public void Register(object operations) => Host.Host.Current?.Notify(StatusNotification, "Alive");

        public void Dispose() => Host.Host.Current?.Notify(StatusNotification, "Inactive");
    }

    public class CloudApiClient
    {
        public static string BaseAddress { get; set; } = "http://localhost:5080";

        public TResponse CallWeb<TRequest, TResponse>(string path, TRequest request)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                string reply = client.UploadString(BaseAddress.TrimEnd('/') + path, JsonConvert.SerializeObject(request));
                return JsonConvert.DeserializeObject<TResponse>(reply);
            }
        }
    }
}
