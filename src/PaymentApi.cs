/*
 * Wraps the payment service's HTTP API: GetAccounts and GetState use GET, while OperationCreate,
 * Return and Cancel post JSON built from the order. Every call goes through POST or Get, which add
 * the Api-Key and User-Token headers from settings, join the server address with the path and log
 * the request and reply. Failures become an error string instead of an exception. Each public
 * method follows one contract: a non-empty error means a null result; otherwise the reply is
 * deserialized into the matching type. Carts come from GetItems, which turns product items,
 * compound items and paid modifiers into Product lines.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.YandexPayPlugin.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Resto.Front.Api.YandexPayPlugin
{
    public static class PaymentApi
    {
        /// <summary>
        /// Returns null with error set on any failure, including a reply that does not deserialize.
        /// </summary>
        public static List<Account> GetAccounts(out string error)
        {
            try
            {
                string response = Get("/s1/accounts", out error);
                if (!string.IsNullOrEmpty(error))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<List<Account>>(response);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// On success, returns the raw response body and sets error to null; on failure, returns
        /// null and fills error.
        /// </summary>
        private static string POST(string path, object request, out string error)
        {
            try
            {
                WebClient webClient = new WebClient();
                webClient.Encoding = Encoding.UTF8;
                webClient.Headers.Add("Api-Key", Properties.Settings.Default.apiKey);
                webClient.Headers.Add("User-Token", Properties.Settings.Default.userToken);
                webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // Null properties are left out, so a return request without a cart has no cart
                // field, and a Product line with a null cost carries no cost.
                string requestString = JsonConvert.SerializeObject(request, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                });
                // Slashes are trimmed on both sides, so server "srv/" and path "/s1/accounts" join
                // as "srv/s1/accounts".
                string url = Properties.Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                PluginContext.Log.Info(url + "\r\n" + requestString);
                string responseString = webClient.UploadString(url, requestString);
                PluginContext.Log.Info(responseString);
                error = null;
                return responseString;
            }
            catch (WebException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // An HTTP error status still carries a response body; a connection failure has
                // none and falls through to ex.Message.
                Stream data = ex.Response?.GetResponseStream();
                if (data != null)
                {
                    using (StreamReader reader = new StreamReader(data))
                    {
                        error = reader.ReadToEnd();
                    }
                    PluginContext.Log.Error(error);
                    // A JSON body such as {"error":"x"} is reduced to x; a JSON body without an
                    // error field, or a non-JSON body, is kept whole.
                    if (error.StartsWith("{"))
                    {
                        // A body that starts with { but is not valid JSON throws here; the catch
                        // below does not handle it, so it reaches the calling method, whose own
                        // catch logs it and sets error.
                        error = JObject.Parse(error).GetValue("error")?.ToString() ?? error;
                    }

                    return null;
                }
                error = ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Uses the same headers, URL joining and error handling as POST, but sends a GET through
        /// DownloadString.
        /// </summary>
        private static string Get(string path, out string error)
        {
            try
            {
                WebClient webClient = new WebClient();
                webClient.Encoding = Encoding.UTF8;
                webClient.Headers.Add("Api-Key", Properties.Settings.Default.apiKey);
                webClient.Headers.Add("User-Token", Properties.Settings.Default.userToken);
                webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                string url = Properties.Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                PluginContext.Log.Info(url);
                string responseString = webClient.DownloadString(url);
                PluginContext.Log.Info(responseString);
                error = null;
                return responseString;
            }
            catch (WebException exp)
            {
                PluginContext.Log.Error(exp.ToString());
                Stream data = exp.Response?.GetResponseStream();
                if (data != null)
                {
                    using (StreamReader reader = new StreamReader(data))
                    {
                        error = reader.ReadToEnd();
                    }
                    PluginContext.Log.Error(error);
                    if (error.StartsWith("{"))
                    {
                        error = JObject.Parse(error).GetValue("error")?.ToString() ?? error;
                    }

                    return null;
                }
                error = exp.Message;
                return null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// transactionId is sent as external_id; items may be null, in which case the cart holds a
        /// single line for the whole sum.
        /// </summary>
        internal static OperationCreateResponse OperationCreate(decimal sum, Guid transactionId, IUser waiter, IReadOnlyList<IOrderRootItem> items, out string error)
        {
            try
            {
                object request = PrepareOperationRequest(sum, transactionId, waiter, items);
                string response = POST("/s1/operation/create", request, out error);
                if (!string.IsNullOrEmpty(error))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<OperationCreateResponse>(response);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Each pair in returnOrderItemIdsWithAmounts holds an item or modifier id and an amount to
        /// subtract from that line's count.
        /// </summary>
        internal static OperationCreateResponse Return(IOrder order, decimal sum, decimal resultSum, List<(Guid, decimal)> returnOrderItemIdsWithAmounts, string sale_token, out string error)
        {
            try
            {
                object request = PrepareReturnRequest(order, sum, resultSum, returnOrderItemIdsWithAmounts, sale_token);
                string response = POST("/s1/operation/return", request, out error);
                if (!string.IsNullOrEmpty(error))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<OperationCreateResponse>(response);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// The operation is identified only by sale_token, and the reply is read as an
        /// OperationCreateResponse, as for create and return.
        /// </summary>
        internal static OperationCreateResponse Cancel(string sale_token, out string error)
        {
            try
            {
                object request = new { sale_token = sale_token };
                string response = POST("/s1/operation/cancel", request, out error);
                if (!string.IsNullOrEmpty(error))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<OperationCreateResponse>(response);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// When sum equals resultSum, the request carries only cost and sale_token; otherwise the
        /// cart lists the order lines with the returned amounts taken off. For example, sum 300
        /// with resultSum 1000 builds a cart, while sum 1000 with resultSum 1000 does not.
        /// </summary>
        private static object PrepareReturnRequest(IOrder order, decimal sum, decimal resultSum, List<(Guid, decimal)> returnOrderItemIdsWithAmounts, string sale_token)
        {
            ReturnRequest request = new ReturnRequest
            {
                cart = sum != resultSum ? new ReturnCart { items = GetReturnItems(order, returnOrderItemIdsWithAmounts) } : null,
                cost = sum,
                sale_token = sale_token
            };
            // If every line was fully returned, the list is empty and no cart is sent; the
            // null-conditional access keeps this false when no cart was built.
            if (request.cart?.items?.Count == 0)
            {
                request.cart = null;
            }
            return request;
        }

        /// <summary>
        /// Starts from the current order cart, subtracts each returned amount from the first line
        /// whose productId matches, and keeps only lines with a positive count. For example, a line
        /// with count 3 and 1 returned stays with count 2, and with 3 returned it is dropped.
        /// </summary>
        private static List<Product> GetReturnItems(IOrder order, List<(Guid, decimal)> returnOrderItemIdsWithAmounts)
        {
            List<Product> items = GetItems(order.Items);
            PluginContext.Log.Info("Current cart " + JsonConvert.SerializeObject(items));
            foreach ((Guid, decimal) item in returnOrderItemIdsWithAmounts)
            {
                // The subtraction changes the Quantity object in place, and the new Product built
                // below shares that same object. An id with no line in the cart (a free item) is
                // skipped.
                Product line = items.FirstOrDefault(x => x.productId == item.Item1);
                if (line != null)
                {
                    line.quantity.count -= item.Item2;
                }
            }
            // The copies keep unit_price but leave cost and description null, so those fields are
            // not sent.
            return items.Where(x => x.quantity.count > 0).Select(x => new Product
            {
                productId = x.productId,
                quantity = x.quantity,
                title = x.title,
                unit_price = x.unit_price
            }).ToList();
        }

        /// <summary>
        /// Builds one synthetic line whose unit_price is the whole sum, or returns null when sum
        /// equals resultSum; PrepareReturnRequest calls the overload that takes the order.
        /// </summary>
        private static object GetReturnItems(decimal sum, decimal resultSum)
        {
            if (sum == resultSum)
            {
                return null;
            }
            return new List<Product>{new Product
            {
                productId = Guid.NewGuid(),
                quantity = new Quantity
                {
                    count = 1
                },
                title = "Частичый возврат заказа",
                cost = null,
                unit_price = sum
            }};
        }

        /// <summary>
        /// cost is the sum passed in and is set apart from the cart lines, which carry their own
        /// ResultSum values.
        /// </summary>
        private static object PrepareOperationRequest(decimal sum, Guid transactionId, IUser waiter, IReadOnlyList<IOrderRootItem> items)
        {
            return new
            {
                cart = new
                {
                    items = GetItems(items, sum)
                },
                cost = sum,
                external_id = transactionId,
                expiration = 600,
                account_key = Properties.Settings.Default.accountKey
            };
        }

        /// <summary>
        /// Converts order items into cart lines. Non-deleted product items come first, each
        /// followed by its paid modifiers. Non-deleted compound items come next, as their primary
        /// and secondary components with their modifiers, followed by the compound's common
        /// modifiers. Only modifiers that are not deleted and have a positive Price become lines.
        /// </summary>
        private static List<Product> GetItems(IReadOnlyList<IOrderRootItem> items, decimal? sum = null)
        {
            List<Product> products = new List<Product>();
            // With no item list, the cart is one line for the whole sum with unit_price left at
            // zero; when sum is also null, the final cost filter removes it and the list comes
            // back empty.
            if (items == null)
            {
                products.Add(new Product
                {
                    productId = Guid.NewGuid(),
                    quantity = new Quantity
                    {
                        count = 1
                    },
                    title = "Частичная оплата заказа",
                    cost = sum,
                    description = "Частичная оплата заказа"
                });
                return products;
            }
            // Items that are neither product items nor compound items are skipped.
            foreach (IOrderProductItem orderItemProduct in items.OfType<IOrderProductItem>().Where(orderItemProduct => !orderItemProduct.Deleted))
            {
                Product product = new Product
                {
                    productId = orderItemProduct.Id,
                    quantity = new Quantity
                    {
                        count = orderItemProduct.Amount
                    },
                    title = orderItemProduct.Product.Name,
                    cost = orderItemProduct.ResultSum,
                    unit_price = Math.Round(orderItemProduct.ResultSum / orderItemProduct.Amount, 2)
                };
                products.Add(product);
                foreach (IOrderModifierItem orderModifierItem in orderItemProduct.AssignedModifiers.Where(a => a.Price > 0).Where(a => !a.Deleted))
                {
                    Product productModifier = new Product
                    {
                        productId = orderModifierItem.Id,
                        quantity = new Quantity
                        {
                            count = orderModifierItem.Amount
                        },
                        title = orderModifierItem.Product.Name,
                        cost = orderModifierItem.ResultSum,
                        unit_price = Math.Round(orderModifierItem.ResultSum / orderModifierItem.Amount, 2)
                    };
                    products.Add(productModifier);
                }

            }
            foreach (IOrderCompoundItem orderCompoundItem in items.OfType<IOrderCompoundItem>().Where(orderCompoundItem => !orderCompoundItem.Deleted))
            {
                if (orderCompoundItem.PrimaryComponent != null)
                {
                    Product product = new Product
                    {
                        productId = orderCompoundItem.PrimaryComponent.Id,
                        quantity = new Quantity
                        {
                            count = orderCompoundItem.Amount
                        },
                        title = orderCompoundItem.PrimaryComponent.Product.Name,
                        cost = orderCompoundItem.PrimaryComponent.ResultSum,
                        unit_price = Math.Round(orderCompoundItem.PrimaryComponent.ResultSum / orderCompoundItem.Amount, 2)
                    };
                    products.Add(product);
                    foreach (IOrderModifierItem orderModifierItem in orderCompoundItem.PrimaryComponent.Modifiers.Where(a => a.Price > 0).Where(a => !a.Deleted))
                    {
                        Product productModifier = new Product
                        {
                            productId = orderModifierItem.Id,
                            quantity = new Quantity
                            {
                                count = orderModifierItem.Amount
                            },
                            title = orderModifierItem.Product.Name,
                            cost = orderModifierItem.ResultSum,
                            unit_price = Math.Round(orderModifierItem.ResultSum / orderModifierItem.Amount, 2)
                        };
                        products.Add(productModifier);
                    }
                }
                if (orderCompoundItem.SecondaryComponent != null)
                {
                    Product product = new Product
                    {
                        productId = orderCompoundItem.SecondaryComponent.Id,
                        quantity = new Quantity
                        {
                            count = orderCompoundItem.Amount
                        },
                        title = orderCompoundItem.SecondaryComponent.Product.Name,
                        cost = orderCompoundItem.SecondaryComponent.ResultSum,
                        unit_price = Math.Round(orderCompoundItem.SecondaryComponent.ResultSum / orderCompoundItem.Amount, 2)
                    };
                    products.Add(product);
                    foreach (IOrderModifierItem orderModifierItem in orderCompoundItem.SecondaryComponent.Modifiers.Where(a => a.Price > 0).Where(a => !a.Deleted))
                    {
                        Product productModifier = new Product
                        {
                            productId = orderModifierItem.Id,
                            quantity = new Quantity
                            {
                                count = orderModifierItem.Amount
                            },
                            title = orderModifierItem.Product.Name,
                            cost = orderModifierItem.ResultSum,
                            unit_price = Math.Round(orderModifierItem.ResultSum / orderModifierItem.Amount, 2)
                        };
                        products.Add(productModifier);
                    }
                }
                // Common modifiers belong to the compound item as a whole and are added after both
                // components.
                foreach(IOrderModifierItem orderModifierItem in orderCompoundItem.CommonModifiers.Where(a => a.Price > 0).Where(a => !a.Deleted))
                {
                    Product productModifier = new Product
                    {
                        productId = orderModifierItem.Id,
                        quantity = new Quantity
                        {
                            count = orderModifierItem.Amount
                        },
                        title = orderModifierItem.Product.Name,
                        cost = orderModifierItem.ResultSum,
                        unit_price = Math.Round(orderModifierItem.ResultSum / orderModifierItem.Amount, 2)
                    };
                    products.Add(productModifier);
                }
            }
            // Lines with a zero, negative or null cost are dropped here, including a paid modifier
            // whose ResultSum comes to zero.
            return products.Where(x => x.cost > 0).ToList();
        }

        /// <summary>
        /// The token is placed in the query string as given, and the reply is deserialized into
        /// StateResponse.
        /// </summary>
        internal static StateResponse GetState(string sale_token, out string error)
        {
            try
            {
                string response = Get($"/s1/operation/result?sale_token={sale_token}",out error);
                if (!string.IsNullOrEmpty(error))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<StateResponse>(response);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }
    }
}
