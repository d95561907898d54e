/*
 * Runs a background thread that keeps discounts in step with loyalty cards bound to orders.
 * Roughly every 100 ms it walks a copy of the order-to-card bindings and skips orders that are
 * missing or no longer New. If an order has a product whose name contains the configured bonus or
 * card product name, it removes all of that order's discounts. Otherwise it adds the first
 * discount type whose name contains "csc" and the card's category, unless that type is already
 * applied. The thread starts in the constructor, and Dispose stops it and waits for it to end.
 */
using LormeDor.Front.Plugins.CaltezaPosServer.CaltezaApiClient;
using LormeDor.Front.Plugins.CaltezaPosServer.Properties;
using LormeDor.Front.Plugins.CaltezaPosServer.Utils;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Services
{
    class DiscountsWorker: IDisposable
    {

        /// <summary>
        /// Volatile, so the loop thread sees the value that Dispose writes.
        /// </summary>
        private volatile bool _requestStop;

        private readonly Thread _discountThread;
        private readonly IOrderCache<LoyaltyCard> _cardBindings;

        public DiscountsWorker(IOrderCache<LoyaltyCard> cardBindings)
        {
            _cardBindings = cardBindings;
            // A background thread does not keep the process alive if Dispose is never called.
            _discountThread = new Thread(ApplyDiscountsInBackground) { IsBackground = true };
            _discountThread.Start();
        }

        public void Dispose()
        {
            _requestStop = true;
            // Join waits for the current pass and its sleep to finish, because the flag is read
            // only at the top of each pass.
            _discountThread.Join();
        }

        private void ApplyDiscountsInBackground()
        {
            while (!_requestStop)
            {
                // The pass works on its own copy of the bindings, so bindings added or removed
                // meanwhile take effect on the next pass.
                var cardBindings = _cardBindings.ToDictionary(t => t.Key, t => t.Value);
                    
                foreach (var cardBinding in cardBindings)
                {
                    var order = PluginContext.Operations.TryGetOrderById(cardBinding.Key);
                    // Skipped bindings stay in the cache and are checked again on every pass.
                    if (order == null || order.Status != OrderStatus.New)
                    {
                        continue;
                    }

                    List<IOrderProductItem> products = new List<IOrderProductItem>();

                    foreach (var item in order.Items)
                    {
                        // Only product items go into the name check; other item kinds cannot
                        // trigger discount removal.
                        if (item is IOrderProductItem productItem) products.Add(productItem);
                    }
                    
                    try
                    {
                        #region Debug
                        PluginContext.Log.Info("------------------------------------DEBUG------------------------------------");
                        PluginContext.Log.Info("Order's items:");
                        foreach (var orderProductItem in products)
                        {
                            PluginContext.Log.Info(orderProductItem.Product.Name ?? "");
                        }
                        PluginContext.Log.Info("------------------------------------DEBUG------------------------------------");
                        #endregion

                        // This check runs on every pass, so any discount added while such a
                        // product is on the order is removed again on the next pass.
                        if (products.Where(i => i.Product.Name.Contains(Settings.Default.BonusProductName) || i.Product.Name.Contains(Settings.Default.CscCardProductName)).Any())
                        {
                            foreach (var discount in order.Discounts)
                            {
                                try
                                {
                                    PluginContext.Operations.DeleteDiscount(discount, order, PluginContext.Operations.GetCaltezaUserCredentials());
                                }
                                catch (Exception)
                                {
                                    
                                }
                            }
                            // Skips the discount step below for this order.
                            continue;
                        }
                    }
                    catch(Exception ex)
                    {
                        // A failure in this block is logged, and the order then falls through to
                        // the discount step.
                        PluginContext.Log.Info("ApplyDiscountBackground: " + ex.ToString());
                    }
                    // Both sides are lower-cased, so the match ignores case: a category "Gold"
                    // matches a type named "CSC Gold 10%". When several types match, the order of
                    // GetDiscountTypes decides which one is used.
                    var discountType = PluginContext.Operations.GetDiscountTypes().Where(d => d.Name.ToLower().Contains("csc")).Where(d => d.Name.ToLower().Contains(cardBinding.Value.Category.ToLower())).FirstOrDefault();

                    if (discountType != null)
                    {
                        try
                        {
                            //if there are no discounts
                            if (order.Discounts.IsEmpty() || order.Discounts.All(d => d.DiscountType.Id != discountType.Id))
                            {
                                PluginContext.Operations.AddDiscount(discountType, order, PluginContext.Operations.GetCaltezaUserCredentials());
                                PluginContext.Log.Info($"К заказу {order.Number} применена скидка {discountType.Name}");
                                PluginContext.Operations.AddNotificationMessage($"К заказу {order.Number} применена скидка {discountType.Name}");
                            }                                                    
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                // Sets the polling interval between passes.
                Thread.Sleep(100);
            }
        }
    }
}
