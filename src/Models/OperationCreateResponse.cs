/*
 * The reply of the create, return and cancel calls: code 1 means the operation was accepted, and
 * qrKey is the address that the customer's phone opens to pay.
 */
namespace Resto.Front.Api.YandexPayPlugin.Models
{
    public class OperationCreateResponse
    {
        public int code { get; set; }

        public string sale_token { get; set; }

        public string qrKey { get; set; }

        public string error { get; set; }
    }
}
