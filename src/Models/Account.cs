/*
 * A merchant account of the user token, as the settings window lists it.
 */
namespace Resto.Front.Api.YandexPayPlugin.Models
{
    public class Account
    {
        public string account_key { get; set; }

        public string name { get; set; }
    }
}
