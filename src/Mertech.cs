/*
 * Drives the Mertech serial QR display with binary frames. One shared instance opens the port from
 * settings at 115200 baud with 8 data bits and a 200 ms read timeout. Each command is written and
 * flushed at once, and nothing reads replies.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace Resto.Front.Api.YandexPayPlugin
{
    public class Mertech
    {
        SerialPort sp;
        private Mertech(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 115200;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.ReadTimeout = 200;
            sp.Open();
        }

        /// <summary>
        /// Created on first use; a failed open leaves the field null, so later access retries.
        /// </summary>
        private static Mertech _instance;
        public static Mertech Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Mertech(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                // The length is counted in UTF-8 bytes, not characters.
                byte[] data = Encoding.UTF8.GetBytes(qr);
                List<byte> command = new List<byte>();
                command.Add(0x02);//СТХ
                command.Add(0xF2);//SendQR
                command.Add(0x02);//length
                // The payload length goes out big-endian in two bytes, so a 300-byte text gives
                // 0x01 and then 0x2C.
                command.Add((byte)(data.Length >> 8));
                command.Add((byte)(data.Length & 0xFF));
                command.AddRange(data);
                command.Add(0x02);
                command.Add(0xF2);
                command.Add(0x03);
                Send(command.ToArray());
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
                // This is a fixed command frame; as in SendQr, write errors are only logged.
                Send(new byte[] { 0x02, 0xF0, 0x03, 0x43, 0x4C, 0x53, 0x03 });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
