/*
 * Runs QR-code payments and refunds as a payment system of the front. Pay creates a payment
 * operation through PaymentApi and shows or prints the QR code. It then polls the operation state
 * every second while a WaitWindow shows progress, and at the end saves the state both as rollback
 * data and as a per-order JSON file. ReturnPayment reads that state back, from the context first
 * and the file second, and asks PaymentApi for a refund that may be narrowed to the items recorded
 * in YandexPayPlugin.Storage. Both methods wait until the static cancel flag is raised or the
 * window's retry callback restarts them, and both report failures as PaymentActionFailedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.UI;
using Resto.Front.Api.YandexPayPlugin.Models;
using Resto.Front.Api.YandexPayPlugin.Properties;
using Application = System.Windows.Application;
using Timer = System.Timers.Timer;

namespace Resto.Front.Api.YandexPayPlugin {
    public class YandexPayPaymentProcessor : IPaymentProcessor {

        /// <summary>
        /// Shared by Pay and ReturnPayment as the signal that ends their waiting loops; this class
        /// only ever resets it to false, in CreateAndShowQr and at the top of each refund attempt.
        /// </summary>
        public static bool cancel { get; set; }

        public string PaymentSystemKey {
            get { return "YandexPay"; }
        }

        public string PaymentSystemName {
            get { return "YandexPay"; }
        }

    
        public bool CanPaySilently( decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context ) {
            return false;
        }

        public void CollectData( Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context ) {
        }

        /// <summary>
        /// Emergency cancel is handled as a full refund with a window; the silent variant below
        /// passes a null view manager, which sends ReturnPayment down its windowless path.
        /// </summary>
        public void EmergencyCancelPayment( decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context ) {
            ReturnPayment( sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context );
        }

        public void EmergencyCancelPaymentSilently( decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context ) {
            ReturnPayment( sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context );
        }

        public void OnPaymentAdded( IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context ) {
        }

        public void OnPaymentDeleting( IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context ) {
        }

        public bool OnPreliminaryPaymentEditing( IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context ) {

            return false;
        }


        public void Pay( decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context ) {
            WaitWindow wait_window = null;
            try {
                bool retry;
                PluginContext.Log.Info( $"Pay order={order.Number}, sum={sum}, transactionId={transactionId}" );
                OperationCreateResponse operation_create_response;
                StateResponse response;
                // The first operation gets a new Guid, while the restart below passes
                // transactionId; a creation failure throws here, before any window exists.
                CreateAndShowQr( sum, order, Guid.NewGuid(), printer, out operation_create_response, out string error, out response );
                Application.Current.Dispatcher.Invoke( () => {
                    if (wait_window != null) {
                        wait_window.Close();
                    }
                    wait_window = new WaitWindow( () => {retry = true;} );
                    wait_window.Show();
                } );
                retry = false;
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();

                Application.Current.Dispatcher.Invoke(() => {
                    //показываем ждущее окно ожидание оплаты
                    wait_window?.StartWaiting();
                });

                // The loop has no exit condition of its own: it ends only through the cancel flag
                // or an exception, and it keeps sleeping after a success or a timeout until one of
                // those happens.
                while (true) {
                    //каждые 1000 мс опрашиваем сервер
                    Thread.Sleep( 1000 );
                    // Polling runs only while the stopwatch runs; success and timeout both stop
                    // it, so after either one no more GetState calls are made.
                    if (stopwatch.IsRunning && stopwatch.Elapsed < Settings.Default.timeout) {
                        response = PaymentApi.GetState( operation_create_response.sale_token, out error );
                        if (!string.IsNullOrEmpty( error )) {
                            Application.Current.Dispatcher.Invoke( () => {
                                wait_window?.ShowErrorScreen("Ошибка оплаты", error);
                            } );
                        }
                        // Status 1 with code 1 and a true result counts as paid; status 1 with a
                        // false result shows a connection error but leaves polling running, so a
                        // later poll can still succeed.
                        if (response != null && response.status == 1) {
                            if (response.code == 1 && response.result) {
                                Application.Current.Dispatcher.Invoke( () => {
                                    wait_window?.ShowSuccessScreen( "Платеж на сумму",$"{sum} ₽ получен" );
                                } );
                                stopwatch.Stop();
                            }
                            if (! response.result) {
                                Application.Current.Dispatcher.Invoke( () => {
                                    wait_window?.ShowErrorScreen( "Ошибка оплаты","Проблемы с соединением, повторите оплату или попробуйте позже" );
                                } );
                            }
                        }
                    } else if (stopwatch.IsRunning && stopwatch.Elapsed > Settings.Default.timeout) {
                        // On timeout the operation is cancelled once, because the stopped
                        // stopwatch keeps both branches from firing again.
                        stopwatch.Stop();
                        PaymentApi.Cancel(operation_create_response.sale_token, out error);
                    }

                    if (cancel) {
                        // Success is taken from the last polled response: code 1 with a true
                        // result keeps the payment, and anything else, including no response yet,
                        // cancels the operation and reports a cancelled payment.
                        if (response != null && response.code == 1 && response.result) {
                            //оплата прошла, сохраняем данные о транзакции для отката по текущему заказу или по времени
                            try{context.SetRollbackData( response );}catch(Exception e){ PluginContext.Log.Error(e.Message); }
                            // The same response is written to <order id>.json in the plugin data
                            // directory as a fallback, because ReturnPayment reads this file when
                            // the context has no rollback data; a later payment on the same order
                            // overwrites it.
                            File.WriteAllText( Path.Combine( PluginContext.Integration.GetDataStorageDirectoryPath(), $"{order.Id}.json" ), Newtonsoft.Json.JsonConvert.SerializeObject( response ) );
                        } else {
                            PaymentApi.Cancel(operation_create_response.sale_token, out error);
                            throw new PaymentActionCancelledException();
                        }
                        return;
                    }
                    if (retry) {
                        retry = false;
                        //перезапускаем процесс если вернулся колбек
                        PluginContext.Log.Info( "Restart operation" );
                        // A restart creates a new operation and resets cancel and response inside
                        // CreateAndShowQr, so state from the abandoned QR code cannot end the
                        // loop; restarting the stopwatch gives the new code a full timeout.
                        CreateAndShowQr( sum, order, transactionId, printer, out operation_create_response, out error, out response );
                        stopwatch.Restart();

                        Application.Current.Dispatcher.Invoke( () => {
                            wait_window?.StartWaiting();
                        } );
                    }
                }
            } catch (PaymentActionFailedException e) {
                // Failed and cancelled exceptions are rethrown unchanged; any other exception is
                // logged with its stack trace and rethrown as PaymentActionFailedException
                // carrying only its message.
                Helper.Hide();
                PluginContext.Log.Error( e.Message );
                throw;
                
            } catch (PaymentActionCancelledException e) {
                Helper.Hide();
                PluginContext.Log.Error( e.Message ?? "Операция отменена" );
                throw;
                
            } catch (Exception e) {
                Helper.Hide();
                PluginContext.Log.Error( e.ToString() );
                throw new PaymentActionFailedException( e.Message );
            } finally {
                // Runs on every exit, so the window is closed whether the payment succeeded, was
                // cancelled or failed.
                Application.Current.Dispatcher.Invoke( () => {
                    wait_window?.Close();
                } );
                PluginContext.Log.Info("Finally pay");
            }
        }

        /// <summary>
        /// Creates the operation, resets the loop state and presents the QR code; it throws
        /// PaymentActionFailedException when PaymentApi reports an error text or a code other than
        /// 1.
        /// </summary>
        private static void CreateAndShowQr( decimal sum, IOrder order, Guid transactionId, IReceiptPrinter printer, out OperationCreateResponse operation_create_response, out string error, out StateResponse response ) {
            PluginContext.Log.Info("CreateAndShowQr");
            // Order items are sent only when the payment covers the whole order: with ResultSum
            // 500, a payment of 500 passes the items and a split payment of 200 passes null.
            operation_create_response = PaymentApi.OperationCreate( sum, transactionId, order.Waiter, order.ResultSum == sum ? order.Items : null, out error );
            if (!string.IsNullOrEmpty( error )) {
                throw new PaymentActionFailedException( error );
            }
            if (operation_create_response.code != 1) {
                throw new PaymentActionFailedException("Ошибка");
            }
            //Показываем окно с мониторинга платежей и печатаем чек
            cancel = false;
            response = null;
            var doc = CreateQrReceipt( operation_create_response );
            // The QR key always goes to Helper.Show; the slip is printed only when
            // print_on_receipt_printer is on.
            Helper.Show(operation_create_response.qrKey, sum);
            if (Settings.Default.print_on_receipt_printer) {
                PluginContext.Log.Info("Print receipt: " + Newtonsoft.Json.JsonConvert.SerializeObject(doc));
                printer.Print(new ReceiptSlip{Doc = doc});
            }
        }

        /// <summary>
        /// Builds the slip markup in three parts: an element named after before_qr_size holding the
        /// centred before_qr_text, then the qrcode element with the key and a size attribute from
        /// qrsize, then the same pattern with the after settings.
        /// </summary>
        private static XElement CreateQrReceipt( OperationCreateResponse operation_create_response ) {
            var doc = new XElement("doc");

            // The setting is used as an element name, so it must be a valid XML name or the
            // XElement constructor throws.
            var before_qr_size = new XElement( Settings.Default.before_qr_size );
            before_qr_size.Add( new XElement( "center", Settings.Default.before_qr_text ) );
            var after_qr_size = new XElement( Settings.Default.after_qr_size );
            after_qr_size.Add( new XElement( "center", Settings.Default.after_qr_text ) );
            
            doc.Add(before_qr_size);
            XElement qrcode = new XElement("qrcode", operation_create_response.qrKey);
            qrcode.SetAttributeValue("size", Settings.Default.qrsize);
            doc.Add(qrcode);
            doc.Add( after_qr_size );
            return doc;
        }


        public void PaySilently( decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context ) {
        }

        public void ReturnPayment( decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context ) {
            WaitWindow wait_window = null;
            try {
                cancel = false;
                bool retry = false;
                // Each pass of the outer loop is one complete refund attempt, repeated when the
                // window's retry callback fires; retry and cancel are cleared at its start.
                do {
                    retry = false;
                    cancel = false;
                    // A null orderId makes Value throw InvalidOperationException, which the last
                    // catch turns into PaymentActionFailedException.
                    var order = PluginContext.Operations.GetOrderById( orderId.Value );
                    // Partial refunds are refused only for discounted orders: with FullSum 1000
                    // and ResultSum 900, a refund of 900 passes and one of 500 throws; without a
                    // discount any sum passes.
                    if ( order.ResultSum != order.FullSum && sum != order.ResultSum) {
                        throw new PaymentActionFailedException( "Частичный возврат заказа со скидкой запрещен" );
                    }

                    PluginContext.Log.Info($"ReturnPayment={order.Number}, sum={sum}, transactionId={transactionId} resultSum={order.ResultSum}");
                    var path = Path.Combine( PluginContext.Integration.GetDataStorageDirectoryPath(), $"{order.Id}.json" );
                    // Rollback data saved by Pay is preferred and the JSON file is the fallback;
                    // the file is the only source when context is null, as in
                    // ReturnPaymentWithoutOrder.
                    var stateResponse = context != null ? context.GetRollbackData<StateResponse>() : null;
                    if ( stateResponse == null ) {
                        stateResponse = File.Exists( path ) ? Newtonsoft.Json.JsonConvert.DeserializeObject<StateResponse>( File.ReadAllText( path ) ) : null;
                    }

                    if ( stateResponse == null ) {
                        throw new PaymentActionFailedException( "Нет данных для возврата" );
                    }

                    // Items recorded from partial removals for this order narrow the refund; when
                    // no record exists, an empty list is sent.
                    var returnData = YandexPayPlugin.Storage.GetData(order.Id);
                    PluginContext.Log.Info($"Sum for return = {sum}, sum in state response ={stateResponse.data_pay.cost}. All response data is = {Newtonsoft.Json.JsonConvert.SerializeObject(stateResponse)}");
                    // Both the requested sum and the paid cost are sent; an error can come back as
                    // the out text or inside the response, and the out text takes precedence.
                    var return_response = PaymentApi.Return(order, sum, stateResponse.data_pay.cost,returnData?.returnOrderItemIdsWithAmounts ?? new List<(Guid Id, decimal Amount)>(), stateResponse.sale_token, out string error);
                    if (viewManager == null) {
                        //тихая отмена: без окна, ошибка возврата уходит фронту
                        if (!string.IsNullOrEmpty( error ?? return_response?.error )) {
                            throw new PaymentActionFailedException( error ?? return_response?.error );
                        }
                        return;
                    }
                    Application.Current.Dispatcher.Invoke(() => {
                        if (wait_window != null) {
                            wait_window.Close();
                        }

                        wait_window = new WaitWindow(() => {
                            retry = true;
                        });
                        wait_window.Show();
                    });

                    // The window only shows the result, because the refund request has already
                    // been made; the waiting below just decides how the call ends.
                    if ( !string.IsNullOrEmpty( error ?? return_response?.error ) ) {
                        Application.Current.Dispatcher.Invoke( () => {
                            wait_window?.ShowErrorScreen("Ошибка возврата", error ?? return_response?.error);
                        } );
                    }
                    else {
                        Application.Current.Dispatcher.Invoke( () => {
                            wait_window?.ShowSuccessScreen( "Возврата на сумму",$"{sum} ₽ произведен" );
                        } );
                    }

                    // Polls once a second: cancel returns on success or throws
                    // PaymentActionCancelledException after an error, and retry leaves this loop
                    // so the outer loop sends the refund again.
                    do {
                        Thread.Sleep( 1000 );
                        if (cancel) {
                            if (string.IsNullOrEmpty(error ?? return_response?.error)) {
                                return;
                            } else {
                                throw new PaymentActionCancelledException();
                            }
                        }
                    } while ( !retry );
                } while ( retry );
                
                return;

            } catch (PaymentActionFailedException e) {
                Helper.Hide();
                PluginContext.Log.Error( e.Message );
                throw;
            } catch (PaymentActionCancelledException e) {
                Helper.Hide();
                PluginContext.Log.Error( e.Message ?? "Операция отменена" );
                throw;
            } catch (Exception e) {
                Helper.Hide();
                PluginContext.Log.Error( e.ToString() );
                throw new PaymentActionFailedException( e.Message );
            } finally {
                Application.Current.Dispatcher.Invoke( () => {
                    wait_window?.Close();
                } );
                PluginContext.Log.Info("Finally pay");
            }
           
        }

        public void ReturnPaymentSilently( decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,  IPaymentDataContext context ) {
            throw new NotSupportedException();
        }

        public void ReturnPaymentWithoutOrder( decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager) {
            //Если ПС наделена этим функционалом и сохраняет его после перезапуска, 
            //то фронт будет вызывать данный метод, если попытаться вернуть платеж,
            //создание которого не было зафиксировано на фронте.
            PluginContext.Log.Info("ReturnPaymentWithoutOrder");
            // A new transaction id and a null context are passed, so the refund data must come
            // from the saved order file.
            ReturnPayment(sum, orderId, paymentTypeId, Guid.NewGuid(), pointOfSale, cashier, printer, viewManager, null);
        }
    }
}
