/*
 * Runs PaymentApi calls against the server and reads its Operations dictionary to see what was
 * sent. The tests cover creating an operation from an order cart or for a bare sum, polling the
 * state before and after payment, cancelling, and error replies. A failed call is expected to give
 * null and put the server's "error" text into the out parameter.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.YandexPayPlugin.Models;
using Resto.Front.Api.YandexPayPlugin.Properties;
using Xunit;

namespace Resto.Front.Api.YandexPayPlugin.Tests
{
    public class PaymentTests
    {
        private readonly YandexPayServer.Server server = StandIns.Server;

        [Fact]
        public void CustomerPaysTheOrderCart()
        {
            var order = StandIns.Order();
            Guid transactionId = Guid.NewGuid();
            // The order's ResultSum of 970 becomes the cost, and the transaction id is expected
            // back as external_id.
            OperationCreateResponse created = PaymentApi.OperationCreate(order.ResultSum, transactionId, null, order.Items, out string error);
            Assert.Null(error);
            Assert.Equal(1, created.code);

            var recorded = server.Operations[created.sale_token];
            // 970 also equals the sum of the expected cart lines: 300 + 40 + 250 + 50 + 270 + 60.
            // Each unit_price is cost divided by count, for example soup 300 / 2 = 150 and sour
            // cream 40 / 2 = 20.
            Assert.Equal(970m, recorded.cost);
            Assert.Equal(transactionId.ToString(), recorded.external_id);
            Assert.Equal(Settings.Default.accountKey, recorded.account_key);
            // Paid modifiers follow their item; free and deleted ones, and deleted items, are left out.
            Assert.Equal(new[] { "Суп:2:300:150", "Сметана:2:40:20", "Маргарита:1:250:250", "Халапеньо:1:50:50", "Пепперони:1:270:270", "Бортик:1:60:60" },
                recorded.cart["items"].Select(x => $"{x["title"]}:{(decimal)x["quantity"]["count"]}:{(decimal)x["cost"]}:{(decimal)x["unit_price"]}"));

            // A pending operation gives status 0. Opening qrKey hits GET /pay/{sale_token}, which
            // marks it paid, so the next poll gives status 1, code 1 and result true.
            Assert.Equal(0, PaymentApi.GetState(created.sale_token, out error).status);
            StandIns.Open(created.qrKey);
            StateResponse state = PaymentApi.GetState(created.sale_token, out error);
            Assert.Equal((1, 1, true, 970m, created.sale_token), (state.status, state.code, state.result, state.data_pay.cost, state.sale_token));
        }

        [Fact]
        public void PartialPaymentSendsOneLineForTheSum()
        {
            // With no items, the whole sum goes as one line with count 1.
            OperationCreateResponse created = PaymentApi.OperationCreate(300, Guid.NewGuid(), null, null, out string error);
            var line = server.Operations[created.sale_token].cart["items"].Single();
            Assert.Equal(("Частичная оплата заказа", 300m, 1m), ((string)line["title"], (decimal)line["cost"], (decimal)line["quantity"]["count"]));
        }

        [Fact]
        public void CancelStopsThePendingOperation()
        {
            OperationCreateResponse created = PaymentApi.OperationCreate(300, Guid.NewGuid(), null, null, out string error);
            // Pay cancels with the operation's sale_token.
            Assert.Equal(1, PaymentApi.Cancel(created.sale_token, out error).code);
            // A cancelled operation reads as status 1 with code 2 and result false.
            StateResponse state = PaymentApi.GetState(created.sale_token, out error);
            Assert.Equal((1, false), (state.status, state.result));
            // Opening the QR address now reaches Pending, which throws, so the server answers 400
            // and WebClient raises WebException. A second cancel gets the same 400, whose message
            // becomes the error.
            Assert.Throws<WebException>(() => StandIns.Open(created.qrKey));
            Assert.Null(PaymentApi.Cancel(created.sale_token, out error));
            Assert.Equal("Operation is cancelled", error);
        }

        [Fact]
        public void ErrorRepliesBecomeTheErrorString()
        {
            // A token absent from Operations raises KeyNotFoundException, so the server answers
            // 404 with "Unknown sale_token".
            Assert.Null(PaymentApi.GetState("unknown", out string error));
            Assert.Equal("Unknown sale_token", error);

            string server = Settings.Default.server;
            // With the address moved to localhost port 1, the test asks only for some error text,
            // not a particular message. The finally block restores the address for the other
            // tests.
            Settings.Default.server = "http://localhost:1";
            try
            {
                Assert.Null(PaymentApi.GetAccounts(out error));
                Assert.False(string.IsNullOrEmpty(error));
            }
            finally
            {
                Settings.Default.server = server;
            }
        }

        [Fact]
        public void AccountsOfTheUserToken()
        {
            // The server picks the accounts.json entry by the User-Token header, which is expected
            // to carry Settings.Default.userToken. An unknown token gives 400 with "Unknown user
            // token".
            Assert.Equal(new[] { "cafe-sadovaya", "cafe-vokzal" }, PaymentApi.GetAccounts(out string error).Select(x => x.account_key));
            Settings.Default.userToken = "someone-else";
            try
            {
                Assert.Null(PaymentApi.GetAccounts(out error));
                Assert.Equal("Unknown user token", error);
            }
            finally
            {
                Settings.Default.userToken = "test-token";
            }
        }
    }
}
