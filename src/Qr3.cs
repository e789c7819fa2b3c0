/*
 * Drives the Qr3 serial display with bracketed text commands, each ended by CR LF: [QR] plus the
 * text for SendQr, [CQ] for Clear, [OFF] for Off and [V] for Version. One shared instance opens
 * the port from settings at 9600 baud. It starts a background task that logs each incoming line,
 * so device replies appear only in the log. Every command method catches and logs its own errors.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace Resto.Front.Api.YandexPayPlugin
{
    public class Qr3
    {
        SerialPort sp;
        private Qr3(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.Open();
            // No read timeout is set, so ReadLine blocks until a full line arrives.
            Task.Run(() =>
            {
                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
                }
            }).ContinueWith(t => PluginContext.Log.Error(t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Created on first access; if opening fails, the field stays null and the next access
        /// tries again.
        /// </summary>
        private static Qr3 _instance;
        public static Qr3 Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Qr3(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            // The command is logged as text before it is written, and that log includes the QR
            // content.
            PluginContext.Log.Info(Encoding.UTF8.GetString(command));
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                // For the text "abc", the bytes sent are "[QR]abc" followed by CR LF.
                Send(Encoding.UTF8.GetBytes("[QR]"+qr+"\r\n"));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public void Version()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[V]\r\n"));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public void Clear()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[CQ]\r\n"));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public void Off()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[OFF]\r\n"));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
