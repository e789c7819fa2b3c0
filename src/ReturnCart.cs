/*
 * Wraps the lines so the return request carries them under cart.items.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.YandexPayPlugin
{
    class ReturnCart
    {
        public List<Product> items { get; set; }
    }
}
