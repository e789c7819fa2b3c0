/*
 * The plugin's settings: the code (user token) and the account it pays into, the customer display,
 * printing and the reminder. Save stores them and sends the code to the cloud.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Resto.Front.Api.UI;
using Resto.Front.Api.YandexPayPlugin.Models;
using Resto.Front.Api.YandexPayPlugin.Properties;

namespace Resto.Front.Api.YandexPayPlugin
{
    public partial class SetupWindow : Window
    {
        private readonly IViewManager viewManager;

        public SetupWindow(IViewManager viewManager)
        {
            InitializeComponent();
            this.viewManager = viewManager;
            Settings settings = Settings.Default;
            userToken.Text = settings.userToken;
            // Until the accounts are loaded, the list holds the stored account alone.
            accounts.ItemsSource = new[] { new Account { account_key = settings.accountKey, name = settings.accountKey } };
            accounts.SelectedIndex = 0;
            qrDisplayType.SelectedIndex = settings.qr_display_type;
            qrDisplayCom.Text = settings.qr_display_com;
            customerQrUrl.Text = settings.customer_qr_url;
            printOnReceiptPrinter.IsChecked = settings.print_on_receipt_printer;
            showReminder.IsChecked = settings.show_reminder;
        }

        private void LoadAccounts_Click(object sender, RoutedEventArgs e)
        {
            // GetAccounts sends the stored token, so the typed one stands in for it during the call.
            string storedToken = Settings.Default.userToken;
            Settings.Default.userToken = userToken.Text;
            List<Account> list = PaymentApi.GetAccounts(out string error);
            Settings.Default.userToken = storedToken;
            if (!string.IsNullOrEmpty(error))
            {
                viewManager.ShowOkPopup("Ошибка загрузки счетов", error);
                return;
            }
            accounts.ItemsSource = list;
            accounts.SelectedValue = Settings.Default.accountKey;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Settings settings = Settings.Default;
            settings.userToken = userToken.Text;
            if (accounts.SelectedValue != null)
            {
                settings.accountKey = (string)accounts.SelectedValue;
            }
            settings.qr_display_type = qrDisplayType.SelectedIndex;
            settings.qr_display_com = qrDisplayCom.Text;
            settings.customer_qr_url = customerQrUrl.Text;
            settings.print_on_receipt_printer = printOnReceiptPrinter.IsChecked == true;
            settings.show_reminder = showReminder.IsChecked == true;
            settings.Save();
            Task.Run(() => YandexPayPlugin.SyncConfig(true));
            Close();
        }
    }
}
