/*
 * Routes show and hide requests to the customer display that qr_display_type selects: 1 is the
 * line-based serial Display, 2 is the web screen through CustomerQr, 3 is the Mertech serial
 * device and 4 is the Qr3 serial device. Any other value does nothing. The serial devices receive
 * the raw QR text and draw it themselves, while the web screen receives a rendered GIF.
 */
using QRCoder;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Resto.Front.Api.YandexPayPlugin
{
    public static class Helper
    {
        /// <summary>
        /// A serial device failure is logged and shown to the cashier as a warning; the web screen
        /// needs no try block because CustomerQr.Hide catches its own errors.
        /// </summary>
        public static void Hide()
        {
            if (Properties.Settings.Default.qr_display_type == 1)
            {
                try
                {
                    Display.Instance.Clear();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", YandexPayPlugin.PluginName);
                }
            }
            if (Properties.Settings.Default.qr_display_type == 2)
            {
                CustomerQr.Hide();
            }
            if (Properties.Settings.Default.qr_display_type == 3)
            {
                try
                {
                    // Mertech.Clear and the Qr3 command methods catch their own write errors, so
                    // these catch blocks only see failures from opening the port through Instance.
                    Mertech.Instance.Clear();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", YandexPayPlugin.PluginName);
                }
            }
            if (Properties.Settings.Default.qr_display_type == 4)
            {
                try
                {
                    Qr3.Instance.Clear();
                    Qr3.Instance.Off();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", YandexPayPlugin.PluginName);
                }
            }
        }

        /// <summary>
        /// Unlike Hide, failures here are only logged and never shown to the cashier as a warning.
        /// </summary>
        public static void Show(string qr, decimal sum)
        {
            try
            {
                if (Properties.Settings.Default.qr_display_type == 1)
                {
                    Display.Instance.SendQr(qr);
                }
                if (Properties.Settings.Default.qr_display_type == 2)
                {
                    QRCodeGenerator qrGenerator = new QRCodeGenerator();
                    // The code uses error correction level Q, and GetGraphic(20) draws each QR
                    // module as a 20 by 20 pixel block.
                    QRCodeData qrCodeData = qrGenerator.CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q);
                    QRCode qrCode = new QRCode(qrCodeData);
                    Bitmap qrCodeImage = qrCode.GetGraphic(20);
                    MemoryStream ms = new MemoryStream();
                    qrCodeImage.Save(ms, ImageFormat.Gif);
                    qrCodeImage.Dispose();
                    byte[] byteImage = ms.ToArray();
                    CustomerQr.Show(Properties.Settings.Default.before_qr_text, sum, byteImage);
                }
                if (Properties.Settings.Default.qr_display_type == 3)
                {
                    Mertech.Instance.SendQr(qr);
                }
                if (Properties.Settings.Default.qr_display_type == 4)
                {
                    Qr3.Instance.SendQr(qr);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
