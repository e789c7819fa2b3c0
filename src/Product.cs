/*
 * A cart line sent to the payment API; its lowercase property names become the JSON field names,
 * and the request serializer drops a null cost or description.
 */
using System;

namespace Resto.Front.Api.YandexPayPlugin
{
    class Product
    {
        public Guid productId { get; set; }

        public Models.Quantity quantity { get; set; }

        public string title { get; set; }

        public decimal? cost { get; set; }

        public decimal unit_price { get; internal set; }

        public string description { get; set; }
    }
}
