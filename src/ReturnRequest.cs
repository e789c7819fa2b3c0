/*
 * Body of the return call; POST omits a null cart when it serializes the request.
 */
namespace Resto.Front.Api.YandexPayPlugin
{
    class ReturnRequest
    {
        public ReturnCart cart { get; set; }
        public decimal cost { get; set; }
        public string sale_token { get; set; }
    }
}
