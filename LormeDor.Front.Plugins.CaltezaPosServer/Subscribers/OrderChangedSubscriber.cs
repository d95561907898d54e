/*
 * Reports orders that close to a remote API and reports orders that are later deleted as returns.
 * The constructor seeds two sets with the ids of orders already closed or deleted, so only changes
 * after startup count. It then subscribes twice to OrderChanged, and each subscription records the
 * id before calling its handler. Both handlers run CheckOrder and then send; on success they also
 * flush the failed-requests pool, and on HTTP, API or cancellation errors they queue the item in
 * the pool. A closed order is sent as a CaltezaOrder built from the front's order together with
 * the card-binding, card-activation and bonus-payment caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Orders;
using LormeDor.Front.Plugins.CaltezaPosServer.CaltezaApiClient;
using LormeDor.Front.Plugins.CaltezaPosServer.Properties;
using LormeDor.Front.Plugins.Calteza.Common.Models;
using LormeDor.Front.Plugins.CaltezaPosServer.Services;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Subscribers
{
    // Inside the namespace, so that its ToHashSet is chosen before System.Linq's.
    using LormeDor.Front.Plugins.CaltezaPosServer.Utils;
  
    public class OrderChangedSubscriber : IDisposable
    {
        /// <summary>
        /// Looked up by order id in BuildCscOrder; a miss leaves the card fields unset.
        /// </summary>
        private readonly IOrderCache<LoyaltyCard> _cardBindings;
        private readonly IOrderCache<CardActivation> _cardActivations;
        /// <summary>
        /// Holds the payment type used for bonus payment on an order, which BuildCscOrder uses to
        /// find the bonus sum.
        /// </summary>
        private readonly IOrderCache<LoyaltyPayment> _paymentsCache;

        private readonly IApiClient _apiClient = new ApiClient();
        /// <summary>
        /// The executing assembly's version, sent with every order.
        /// </summary>
        private readonly string _caltezaVersion = $"{Assembly.GetExecutingAssembly().GetName().Version}";

        /// <summary>
        /// Holds orders and returns that failed to send; they are retried only after a later send
        /// succeeds.
        /// </summary>
        private readonly FailedRequestsPool _pool = new FailedRequestsPool();

        private readonly CompositeDisposable _subscriptions;
        /// <summary>
        /// Ids of orders already handled as closed, so repeated OrderChanged events for a closed
        /// order send it once.
        /// </summary>
        private readonly HashSet<Guid> _closedOrderIds;
        /// <summary>
        /// Ids of orders already handled as deleted, used the same way for returns.
        /// </summary>
        private readonly HashSet<Guid> _returnedOrderIds;

        public OrderChangedSubscriber(IOrderCache<LoyaltyCard> cardBindings, IOrderCache<LoyaltyPayment> paymentsCache, IOrderCache<CardActivation> cardActivations)
        {
            if (cardBindings == null) throw new ArgumentNullException(nameof(cardBindings));
            if (paymentsCache == null) throw new ArgumentNullException(nameof(paymentsCache));
            if (cardActivations == null) throw new ArgumentNullException(nameof(cardActivations));
            _cardBindings = cardBindings;
            _paymentsCache = paymentsCache;
            _cardActivations = cardActivations;

            // Orders that were already closed at startup are seeded, so a restart does not send
            // them again.
            _closedOrderIds = PluginContext.Operations.GetOrders().Where(o => o.Status == OrderStatus.Closed).Select(o => o.Id).ToHashSet();
            // Orders already deleted at startup are seeded, so a restart does not resend their
            // returns; an order closed before startup and deleted afterwards is reported.
            _returnedOrderIds = PluginContext.Operations.GetOrders().Where(o => o.Status == OrderStatus.Deleted).Select(o => o.Id).ToHashSet();

            var watchOrderChanged = new CompositeDisposable();
            // Do marks the id before the handler runs, so later events for the order are dropped
            // even if its send fails; from then on, only the pool resends it. An async lambda
            // passed to Subscribe is not awaited, so another event can be handled while a send is
            // still running.
            watchOrderChanged.Add(
                PluginContext.Notifications.OrderChanged
                .Where(o => (o.Status == OrderStatus.Closed && !_closedOrderIds.Contains(o.Id)))
                .Do(o => _closedOrderIds.Add(o.Id))
                .Subscribe(async o => await OnOrderClosed(o))
            );

            // Deleted orders that never closed have no CloseTime, so CheckOrder rejects them and
            // no return is sent.
            watchOrderChanged.Add(
                PluginContext.Notifications.OrderChanged
                .Where(o => (o.Status == OrderStatus.Deleted && !_returnedOrderIds.Contains(o.Id)))
                .Do(o => _returnedOrderIds.Add(o.Id))
                .Subscribe(async o => await OnOrderDeleted(o))
            );
            _subscriptions = watchOrderChanged;
        }

        public void Dispose()
        {
            // Ends both OrderChanged subscriptions.
            _subscriptions.Dispose();
        }

        private async Task OnOrderClosed(IOrder order)
        {
            PluginContext.Log.Info("Закрыт заказ(начата процедура отправки)");
            // A rejected order is neither sent nor added to the pool.
            if (!CheckOrder(order)) return;
            PluginContext.Log.Info($"Заказ №{order.Number} прошел проверки. Время открытия заказа:{order.OpenTime}");
            // The order is built before the try, so only failures of the sends below put it in the
            // pool.
            var cscOrder = BuildCscOrder(order);
            try
            {
                await _apiClient.PostOrder(cscOrder);
                // Earlier failures are retried here, and only after this order posts successfully.
                await _pool.SendAll();
            }
            catch (System.Net.Http.HttpRequestException e)
            {
                PluginContext.Log.Error("Ошибка при отправке заказа", e);
                // Only these three exception types queue the order; any other exception leaves the
                // handler.
                _pool.AddOrder(cscOrder);
            }
            catch (ApiException e)
            {
                PluginContext.Log.Error("Сервер не смог обработать запрос", e);
                _pool.AddOrder(cscOrder);
            }
            catch (TaskCanceledException e)
            {
                PluginContext.Log.Error("Задача отправки заказа было отменена", e);
                _pool.AddOrder(cscOrder);
            }
        }

        private async Task OnOrderDeleted(IOrder order)
        {
            if (!CheckOrder(order)) return;
            try
            {
                // CloseTime has a value here because CheckOrder returns false when it is null; the
                // return is identified by the order number and close time.
                await _apiClient.ReturnOrder(order.Number, order.CloseTime.Value);
                await _pool.SendAll();
            }
            catch (System.Net.Http.HttpRequestException e)
            {
                PluginContext.Log.Error("Ошибка при возврате", e);
                // The pool keeps the order object itself for the retried return.
                _pool.AddReturn(order);
            }
            catch (ApiException e)
            {
                PluginContext.Log.Error("Сервер не смог обработать запрос", e);
                _pool.AddReturn(order);
            }
            catch (TaskCanceledException e)
            {
                PluginContext.Log.Error("Задача отправки возврата было отменена", e);
                _pool.AddReturn(order);
            }
        }

        /// <summary>
        /// Returns true only when the order is not null, none of its payments has an excluded type
        /// id or a type whose text contains the fixed marker, and it has a close time. Any
        /// exception while checking makes it return false.
        /// </summary>
        private static bool CheckOrder(IOrder order)
        {
            try
            {
                if (order == null)
                {
                    PluginContext.Log.Info("Ссылка на объект order не существует, заказ не будет отправлен.");
                    return false;
                }

                var payments = order.Payments;
                // Matches the payment's type Id against the configured exclusion list.
                if (payments.Any(p => Settings.Default.ExcludePaymentTypes.Contains(p.Type.Id)))
                {
                    PluginContext.Log.Info($"Заказ {order.Number} содержит списания и не будет отправлен(время открытия - {order.OpenTime}");
                    return false;
                }
                // A second filter that compares text: it uses the payment type's string form
                // rather than its id.
                if (payments.Any(p => p.Type.ToString().Contains("списание")))
                {
                    PluginContext.Log.Info($"Заказ {order.Number} содержит списания и не будет отправлен(время открытия - {order.OpenTime}");
                    return false;
                }

                // An order without a close time is still open and is not sent.
                return order.CloseTime != null;
            }
            catch (Resto.Front.Api.V5.Exceptions.EntityNotFoundException)
            {
                PluginContext.Log.Info("Заказ не найден в iikoFront(entityNotFoundException)");
                return false;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Ошибка при проверке заказа для отправки", e);
                return false;
            }
        }

        /// <summary>
        /// Copies the front's order into a CaltezaOrder: header fields, the bound card and card
        /// activation, the payment split, and one detail line per product and per modifier.
        /// </summary>
        private CaltezaOrder BuildCscOrder(IOrder order)
        {
            PluginContext.Log.Info("Начато формирование заказа CSC из заказа iikoFront");
            var cscOrder = new CaltezaOrder();

            cscOrder.Author = order.Waiter?.Name ?? "";
            cscOrder.CscId = Settings.Default.CscId;
            cscOrder.CaltezaVersion = _caltezaVersion;
            cscOrder.FrontName = "iikoFront(caltezaPosServer)";
            cscOrder.DateOpen = order.OpenTime;
            cscOrder.DateClosed = order.CloseTime.Value;
            cscOrder.RefAuthor = order.Waiter?.Id.ToString() ?? "";
            cscOrder.Number = order.Number.ToString(CultureInfo.InvariantCulture);
            cscOrder.Workplace = Settings.Default.Workplace;
            cscOrder.Guests = order.Guests.Count;
            cscOrder.Promocode = "";

            if (_cardBindings.TryGetById(order.Id, out var boundCard))
            {
                PluginContext.Log.Info($"К заказу была привязана карта лояльности:{boundCard.Number} (guid:{boundCard.RefCard})");
                cscOrder.CardNumber = boundCard.Number;
                cscOrder.CardRef = boundCard.RefCard.ToString();
            }

            if (_cardActivations.TryGetById(order.Id, out var cardActivation))
            {
                PluginContext.Log.Info($"В заказе производится активации карты:{cardActivation.Card} (guid:{cardActivation.RefCard})");
                cscOrder.CardActivation = cardActivation.RefCard.ToString();
            }

            var payments = order.Payments;
            if (_paymentsCache.TryGetById(order.Id, out var caltezaPayment))
            {
                // BonusPay is the sum of the first payment whose type matches the cached bonus
                // payment type, or 0 when there is no such payment or no cache entry.
                cscOrder.BonusPay = payments.FirstOrDefault(p => p.Type.Id == caltezaPayment.PaymentTypeId)?.Sum ?? 0;
                PluginContext.Log.Info($"В заказе присутствует оплата бонусами на сумму:{cscOrder.BonusPay}");
            }

            var nonCashSum = payments.Where(p => p.Type.IsCash == false).Sum(p => p.Sum);
            // The bonus sum is removed from the non-cash total when the bonus type is non-cash:
            // card 300 plus bonus 200 gives nonCashSum 500, BonusPay 200 and BankPay 300.
            cscOrder.BankPay = (nonCashSum - cscOrder.BonusPay);

            var cashPayment = payments.FirstOrDefault(p => p.Type.IsCash);
            cscOrder.CashPay = cashPayment?.Sum ?? 0;
            // Change is the cash handed over minus what was left to pay after non-cash payments:
            // with ResultSum 800, nonCashSum 500 and cash 500, change is 200. Only the first cash
            // payment is counted.
            cscOrder.CashChange = cashPayment != null ? cscOrder.CashPay - (order.ResultSum - nonCashSum) : 0;
            cscOrder.Total = order.ResultSum;

            cscOrder.Orderdetails = new List<CaltezaOrder.Product>();
            // Deleted items are left out of the details.
            foreach (var item in order.Items.Where(i => i.Deleted == false))
            {
                // Only product items are reported; any other item type is skipped.
                var orderItem = item as IOrderProductItem;
                if (orderItem == null) continue;
                var product = new CaltezaOrder.Product();

                product.Name = orderItem.Product.Name;
                // Unit prices come from the line totals: Cost 300 with Amount 2 gives Price 150. A
                // zero amount gives 0 instead of dividing.
                product.Price = orderItem.Amount != 0 ? orderItem.Cost / orderItem.Amount : 0;
                product.PriceRelease = orderItem.Amount != 0 ? orderItem.ResultSum / orderItem.Amount : 0;
                product.NomRef = orderItem.Id;
                product.Qty = orderItem.Amount;
                // A line is discounted when its result sum is below its cost before discounts.
                product.Discount = (orderItem.ResultSum < orderItem.Cost) ? 1 : 0;
                // The bonus name is tested first, so an item whose name contains both names is
                // marked only as a bonus buy. Any bonus item sets BonusBuy on the whole order.
                if (product.Name.Contains(Settings.Default.BonusProductName))
                {
                    cscOrder.BonusBuy = 1;
                    product.IsBonusBuy = 1;
                    PluginContext.Log.Info("В заказе обнаружен продукт для бонусов:" + product.Name);
                }
                else if (product.Name.Contains(Settings.Default.CscCardProductName))
                {
                    product.IsCert = 1;
                    PluginContext.Log.Info("В заказе обнаружен продукт для активации карты:" + product.Name);
                }
                product.Category = orderItem.Product.Category?.Name ?? "";
                // Each modifier that is not deleted becomes its own detail line, priced and
                // flagged by the same rules as its product.
                foreach (var assignedModifier in orderItem.AssignedModifiers.Where(m => m.Deleted == false))
                {
                    var mod = new CaltezaOrder.Product();
                    mod.Name = assignedModifier.Product.Name;
                    mod.Price = assignedModifier.Amount != 0 ? assignedModifier.Cost / assignedModifier.Amount : 0;
                    mod.PriceRelease = (assignedModifier.Amount != 0) ? assignedModifier.ResultSum / assignedModifier.Amount : 0;
                    mod.NomRef = assignedModifier.Id;
                    mod.Qty = assignedModifier.Amount;
                    mod.Discount = (assignedModifier.ResultSum < assignedModifier.Cost) ? 1 : 0;
                    mod.Category = assignedModifier.Product.Category?.Name ?? "";
                    cscOrder.Orderdetails.Add(mod);
                }
                // The product line goes in after its modifiers, so each product's modifiers come
                // before it in the details.
                cscOrder.Orderdetails.Add(product);
            }

            return cscOrder;
        }
    }
}
