/*
 * The state of an operation: status 0 while it waits, 1 once it is finished; then result tells
 * whether it was paid, and data_pay.cost how much. It is kept as the rollback data of a payment.
 */
using System;

namespace Resto.Front.Api.YandexPayPlugin.Models
{
    [Serializable]
    public class StateResponse
    {
        public int status { get; set; }

        public int code { get; set; }

        public bool result { get; set; }

        public string sale_token { get; set; }

        public DataPay data_pay { get; set; }
    }

    [Serializable]
    public class DataPay
    {
        public decimal cost { get; set; }
    }
}
