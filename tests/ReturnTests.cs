/*
 * Pays an order by opening its QR address, then calls PaymentApi.Return and checks what the server
 * stored: the refunded total and one cart entry per return. A full return is expected to send no
 * cart, which shows up as a null entry. A partial return is built from the removal saved in
 * ListStorage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.YandexPayPlugin.Models;
using Xunit;

namespace Resto.Front.Api.YandexPayPlugin.Tests
{
    public class ReturnTests
    {
        private readonly YandexPayServer.Server server = StandIns.Server;

        private string PaidOperation(Data.Orders.IOrder order)
        {
            // The error is discarded here; the returned sale_token belongs to an operation that is
            // already paid.
            OperationCreateResponse created = PaymentApi.OperationCreate(order.ResultSum, Guid.NewGuid(), null, order.Items, out _);
            StandIns.Open(created.qrKey);
            return created.sale_token;
        }

        [Fact]
        public void FullReturnSendsNoCart()
        {
            var order = StandIns.Order();
            string saleToken = PaidOperation(order);
            // 970 of 970 is returned, so refunded becomes 970 and returns holds a single null
            // cart.
            Assert.Null(PaymentApi.Return(order, 970, 970, new List<(Guid, decimal)>(), saleToken, out string error).error);
            Assert.Null(error);
            Assert.Equal(970m, server.Operations[saleToken].refunded);
            Assert.Null(server.Operations[saleToken].returns.Single());
        }

        [Fact]
        public void PartialReturnSendsWhatRemainsOfTheStoredRemoval()
        {
            var order = StandIns.Order();
            string saleToken = PaidOperation(order);
            var soup = (Data.Orders.IOrderProductItem)order.Items[0];
            // The removal as the PartialOrderItemsRemovalTypeSelected notification stores it; the
            // free bread has no line in the cart.
            var storage = new ListStorage<PartialData>("partial.json");
            storage.AddData(new PartialData { orderId = order.Id, returnOrderItemIdsWithAmounts = new List<(Guid, decimal)> { (soup.Id, 1), (soup.AssignedModifiers[0].Id, 2), (soup.AssignedModifiers[1].Id, 1) } }, true);
            var removal = new ListStorage<PartialData>("partial.json").GetData(order.Id).returnOrderItemIdsWithAmounts;

            // The removal takes one of two soups with both sour creams, so 150 + 40 = 190 is
            // returned. The expected cart is what remains: soup count 1 and every pizza line, with
            // no sour cream line.
            PaymentApi.Return(order, 190, 970, removal, saleToken, out string error);
            Assert.Null(error);
            var cart = server.Operations[saleToken].returns.Single()["items"];
            Assert.Equal(new[] { "Суп:1", "Маргарита:1", "Халапеньо:1", "Пепперони:1", "Бортик:1" }, cart.Select(x => $"{x["title"]}:{(decimal)x["quantity"]["count"]}"));

            // What is refunded is kept: more than the rest of the payment is refused.
            Assert.Null(PaymentApi.Return(order, 781, 970, new List<(Guid, decimal)>(), saleToken, out error));
            // 970 − 190 = 780 is left to refund. 781 > 780 trips the server's check, and its
            // message comes back as the error.
            Assert.Equal("Return of 781 exceeds the paid 780", error);
        }
    }
}
