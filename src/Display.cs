/*
 * Talks to a line-based serial QR display. One shared instance opens the port named in settings at
 * 2400 baud, and a background task logs every line the device sends back. Commands go out as text
 * lines such as "qr=" followed by the code text.
 */
using System.IO.Ports;
using System.Threading.Tasks;

namespace Resto.Front.Api.YandexPayPlugin
{
    public class Display
    {
        private readonly SerialPort sp;
        private Display(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();
            Task.Run(() =>
            {
                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
                }
            }).ContinueWith(t => PluginContext.Log.Error(t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Created on first access; if opening the port throws, the field stays null and the next
        /// access tries again.
        /// </summary>
        private static Display _instance;
        public static Display Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Display(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(string command)
        {
            // Polls every 100 ms until the reader task has taken all pending input, so a command
            // is not written while the device is still replying.
            while (sp.BytesToRead > 0)
            {
                System.Threading.Thread.Sleep(100);
            }
            PluginContext.Log.Info("Com write: " + command);
            sp.Write(command + "\n");
        }

        public void SendQr(string qr)
        {
            Send("qr=" + qr);
        }

        public void Clear()
        {
            Send("img=\n");
        }
    }
}
