/*
 * The count of a cart line.
 */
namespace Resto.Front.Api.YandexPayPlugin.Models
{
    public class Quantity
    {
        public decimal count { get; set; }
    }
}
