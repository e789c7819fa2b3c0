namespace Resto.Front.Api.YandexPayPlugin.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string userToken {
            get {
                return ((string)(this["userToken"]));
            }
            set {
                this["userToken"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string accountKey {
            get {
                return ((string)(this["accountKey"]));
            }
            set {
                this["accountKey"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int revision {
            get {
                return ((int)(this["revision"]));
            }
            set {
                this["revision"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string apiKey {
            get {
                return ((string)(this["apiKey"]));
            }
            set {
                this["apiKey"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:5080")]
        public string server {
            get {
                return ((string)(this["server"]));
            }
            set {
                this["server"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:03:00")]
        public global::System.TimeSpan timeout {
            get {
                return ((global::System.TimeSpan)(this["timeout"]));
            }
            set {
                this["timeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool show_reminder {
            get {
                return ((bool)(this["show_reminder"]));
            }
            set {
                this["show_reminder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool print_on_receipt_printer {
            get {
                return ((bool)(this["print_on_receipt_printer"]));
            }
            set {
                this["print_on_receipt_printer"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("f1")]
        public string before_qr_size {
            get {
                return ((string)(this["before_qr_size"]));
            }
            set {
                this["before_qr_size"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Оплатите заказ по QR-коду")]
        public string before_qr_text {
            get {
                return ((string)(this["before_qr_text"]));
            }
            set {
                this["before_qr_text"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("f0")]
        public string after_qr_size {
            get {
                return ((string)(this["after_qr_size"]));
            }
            set {
                this["after_qr_size"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("QR-код от Яндекс Пэй")]
        public string after_qr_text {
            get {
                return ((string)(this["after_qr_text"]));
            }
            set {
                this["after_qr_text"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("normal")]
        public string qrsize {
            get {
                return ((string)(this["qrsize"]));
            }
            set {
                this["qrsize"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int qr_display_type {
            get {
                return ((int)(this["qr_display_type"]));
            }
            set {
                this["qr_display_type"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("COM1")]
        public string qr_display_com {
            get {
                return ((string)(this["qr_display_com"]));
            }
            set {
                this["qr_display_com"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("qr")]
        public string customer_qr_type {
            get {
                return ((string)(this["customer_qr_type"]));
            }
            set {
                this["customer_qr_type"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:5080")]
        public string customer_qr_url {
            get {
                return ((string)(this["customer_qr_url"]));
            }
            set {
                this["customer_qr_url"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool hideAdvertise {
            get {
                return ((bool)(this["hideAdvertise"]));
            }
            set {
                this["hideAdvertise"] = value;
            }
        }
    }
}
