/*
 * Drives the web customer screen over HTTP. Show posts a JSON message to the "/api/qr/show"
 * endpoint with the prompt text, the sum, the hideAdvertise flag and the QR image as a GIF data
 * URI. Hide posts the same message type with an empty data object to "/api/qr/hide". Both read the
 * base address and message type from settings and log the request and the reply. Every exception
 * is caught and logged here and never reaches the caller.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Text;

namespace Resto.Front.Api.YandexPayPlugin
{
    public static class CustomerQr
    {
        /// <summary>
        /// qr must hold GIF bytes, because the data URI prefix is fixed to image/gif; Helper.Show
        /// renders the image that way.
        /// </summary>
        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                string data = JsonConvert.SerializeObject(new
                {
                    type = Properties.Settings.Default.customer_qr_type,
                    data = new
                    {
                        text = text,
                        sum = sum,
                        hideAdvertise = Properties.Settings.Default.hideAdvertise,
                        qr = "data:image/gif;base64," + Convert.ToBase64String(qr)
                    }
                });
                PluginContext.Log.Info(data);
                WebClient webClient = new WebClient
                {
                    Encoding = Encoding.UTF8, Headers =
                    {
                        {
                            "Content-Type", "application/json"
                        }
                    }
                };
                // customer_qr_url is joined as given, so a trailing slash in it would produce a
                // double slash before "api".
                string response = webClient.UploadString(Properties.Settings.Default.customer_qr_url + "/api/qr/show", data);
                PluginContext.Log.Info(response);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public static void Hide()
        {
            try
            {
                string data = JsonConvert.SerializeObject(new
                {
                    type = Properties.Settings.Default.customer_qr_type,
                    data = new { }
                });
                PluginContext.Log.Info(data);
                WebClient webClient = new WebClient
                {
                    Headers =
                    {
                        {
                            "Content-Type", "application/json"
                        }
                    }
                };
                string response = webClient.UploadString(Properties.Settings.Default.customer_qr_url + "/api/qr/hide", data);
                PluginContext.Log.Info(response);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }

        }
    }
}
