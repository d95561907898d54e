/*
 * Creates and amends front orders that sell loyalty bonuses or activate loyalty cards, and records
 * which card and payment belong to each order. Each public order flow fetches the card through the
 * API client and checks it with one of the Validate methods. It then opens an edit session, finds
 * the product by its configured name, adds items and submits them under the credentials from
 * GetCaltezaUserCredentials. Three caches keyed by order id hold the shared state: card bindings
 * written by BindCardToOrder and read by GetBindedCardToOrder and PayOrder, activations, and
 * payments. PayOrder acts only on orders that already have a bound card, so one of the bonus
 * flows, or a direct BindCardToOrder call, must come first.
 */
using LormeDor.Front.Plugins.Calteza.Common.Models;
using LormeDor.Front.Plugins.CaltezaPosServer.CaltezaApiClient;
using LormeDor.Front.Plugins.CaltezaPosServer.Properties;
using LormeDor.Front.Plugins.CaltezaPosServer.Utils;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Assortment;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Organization;
using Resto.Front.Api.V5.Data.Organization.Sections;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.Editors;
using Resto.Front.Api.V5.Editors.Stubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Services
{
    public class OrderService : IOrderService
    {
        /// <summary>
        /// Activation requests stored per order id, written only after the order holding the card
        /// product has been submitted.
        /// </summary>
        private readonly IOrderCache<CardActivation> _activations;
        private readonly IApiClient _apiClient;
        /// <summary>
        /// Card bound to each order id; PayOrder takes its RefCard from here to fetch the card
        /// again.
        /// </summary>
        private readonly IOrderCache<LoyaltyCard> _cardBindings;
        /// <summary>
        /// Payments per order id, written by PayOrder only after both the order checks and the card
        /// checks pass.
        /// </summary>
        private readonly IOrderCache<LoyaltyPayment> _payments;

        /// <summary>
        /// Snapshot of the active products, taken once at construction.
        /// </summary>
        private readonly IReadOnlyCollection<IProduct> _availableProducts;

        /// <summary>
        /// All four dependencies are required; a null one throws ArgumentNullException before any
        /// field is assigned.
        /// </summary>
        public OrderService(
            IOrderCache<LoyaltyCard> cardBindings,
            IApiClient apiClient,
            IOrderCache<LoyaltyPayment> payments,
            IOrderCache<CardActivation> activations)
        {
            if (cardBindings == null) throw new ArgumentNullException(nameof(cardBindings));
            if (apiClient == null) throw new ArgumentNullException(nameof(apiClient));
            if (payments == null) throw new ArgumentNullException(nameof(payments));
            if (activations == null) throw new ArgumentNullException(nameof(activations));

            _cardBindings = cardBindings;
            _apiClient = apiClient;
            _payments = payments;
            _activations = activations;

            _availableProducts = PluginContext.Operations.GetActiveProducts();
        }

        /// <summary>
        /// Builds a new order that sells BonusAmount units of the bonus product at the given table,
        /// then binds the card to it so a later PayOrder can find it. The card is validated before
        /// the edit session opens, so an invalid card leaves no order behind.
        /// </summary>
        public async Task<Guid> CreateOrderForBonuses(BonusBuyOrder bonusBuyOrder)
        {
            var card = await _apiClient.GetCard(bonusBuyOrder.Card);
            ValidateCardForBonusBuy(card);

            PluginContext.Log.Info("Начато создание заказа для пополнения карты Csc");

            var editSession = PluginContext.Operations.CreateEditSession();
            // GetIikoTablesById yields null for an unknown table id, and that null is passed to
            // CreateOrder unchanged.
            var newOrder = editSession.CreateOrder(GetIikoTablesById(bonusBuyOrder.TableId));
            // A single unnamed guest receives every item.
            var guest = editSession.AddOrderGuest(null, newOrder);

            PluginContext.Log.Info("Идет поиск бонусного продукта");
            // Single throws when no active product name, or more than one, contains the configured
            // bonus name, which aborts the flow before anything is submitted.
            var bonusProduct = PluginContext.Operations.GetActiveProducts()
                .Single(p => p.Name.Contains(Settings.Default.BonusProductName));

            PluginContext.Log.Info("Добавляются продукты в заказ");
            var size = PluginContext.Operations.GetProductSizeById(bonusProduct.Id);

            // Bonus amounts are split into lines of at most 999 units each. For example, 2500
            // gives two lines of 999 and one line of 502, and 1998 two lines of 999.
            if (bonusBuyOrder.BonusAmount > 999)
            {
                // BonusAmount / 999 is the number of full lines. Amounts of 999 or less, zero
                // included, skip this branch and go in as one line.
                for (var i = 0; i < bonusBuyOrder.BonusAmount / 999; i++)
                    editSession.AddOrderProductItem(999, bonusProduct, newOrder, guest, size, OrderItemCourse.Main);
                if (bonusBuyOrder.BonusAmount % 999 != 0)
                    editSession.AddOrderProductItem(bonusBuyOrder.BonusAmount % 999, bonusProduct, newOrder, guest, size, OrderItemCourse.Main);
            }
            else
                editSession.AddOrderProductItem(bonusBuyOrder.BonusAmount, bonusProduct, newOrder, guest, size, OrderItemCourse.Main);
            // Applies the first active order type with the Common service type; if there is none,
            // no type is set here.
            SetOrderType(editSession, newOrder);

            PluginContext.Log.Info("Отправка заказа в iikoFront");
            // Submits under the plugin user authenticated by the configured PIN; result.Get maps
            // the new-order stub to the created order, whose Id is returned.
            var result = PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCaltezaUserCredentials(), editSession);
            var createdOrder = result.Get(newOrder);

            // Binding happens only after submission, so a failure here leaves a created order with
            // no cached card.
            await BindCardToOrder(createdOrder.Id, bonusBuyOrder.Card);
            PluginContext.Log.Info($"Создан заказ для пополнения csc:{createdOrder.Number} Номер карты: {card.Number} guid карты: {card.RefCard}");
            return createdOrder.Id;
        }

        /// <summary>
        /// Validates the card first, then records RefCard on the request, so the cached activation
        /// carries the card's guid.
        /// </summary>
        public async Task<Guid> CreateOrderForCardActivation(CardActivationOrder cardActivationOrder)
        {
            var card = await _apiClient.GetCard(cardActivationOrder.Card);
            ValidateCardForActivation(card);
            cardActivationOrder.RefCard = card.RefCard;

            PluginContext.Log.Info("Начато создание заказа для активации карты Csc");

            var editSession = PluginContext.Operations.CreateEditSession();
            var newOrder = editSession.CreateOrder(GetIikoTablesById(cardActivationOrder.TableId));
            var guest = editSession.AddOrderGuest(null, newOrder);

            PluginContext.Log.Info("Идет поиск продукта для карты");
            // Chooses the card product whose name contains the configured card name and whose
            // price, truncated to int, equals the card value truncated to int; for example, a
            // price of 500.75 matches a value of 500. Single throws when zero or several products
            // match.
            var cardProduct = PluginContext.Operations.GetActiveProducts()
                .Where(p => p.Name.Contains(Settings.Default.CscCardProductName))
                .Single(p => (int)p.Price == (int)card.Value);

            PluginContext.Log.Info("Добавляются продукты в заказ");
            var size = PluginContext.Operations.GetProductSizeById(cardProduct.Id);
            // Exactly one card item is added.
            editSession.AddOrderProductItem(1, cardProduct, newOrder, guest, size, OrderItemCourse.Main);

            SetOrderType(editSession, newOrder);

            PluginContext.Log.Info("Отправка заказа в iikoFront");
            var result = PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCaltezaUserCredentials(), editSession);
            var createdOrder = result.Get(newOrder);

            PluginContext.Log.Info($"Создан заказ для активации карты csc:{createdOrder.Number} Номер карты: {card.Number} guid карты: {card.RefCard}");

            // The activation is cached under the created order id only after a successful submit;
            // this path binds no card.
            _activations.AddOrUpdate(createdOrder.Id, cardActivationOrder);
            return createdOrder.Id;
        }

        /// <summary>
        /// Adds bonus items to an existing order that is still New, splitting the amount into
        /// 999-unit lines as CreateOrderForBonuses does, then binds the card. The order's existence
        /// is checked before the card API call, and its status after it.
        /// </summary>
        public async Task AddBonusBuyToOrder(Guid orderId, BonusBuy bonusBuy)
        {
            if (!OrderExists(orderId)) throw new InvalidOperationException("Заказ не существует в iikoFront");

            var card = await _apiClient.GetCard(bonusBuy.Card);
            ValidateCardForBonusBuy(card);

            var order = PluginContext.Operations.GetOrderById(orderId);
            if (order.Status != OrderStatus.New) throw new InvalidOperationException("Заказ в статусе пречек или закрыт. Невозможно произвести изменения");
            PluginContext.Log.Info("Начато изменение заказа для пополнения карты Csc");

            // The existing order and its first guest act as stubs for the edit session; First
            // throws if the order has no guests.
            IOrderStub orderStub = order;
            var guestStub = order.Guests.First();

            var editSession = PluginContext.Operations.CreateEditSession();

            PluginContext.Log.Info("Идет поиск продукта для бонусов");
            var bonusProduct = PluginContext.Operations.GetActiveProducts().Single(p => p.Name.Contains(Settings.Default.BonusProductName));
            var size = PluginContext.Operations.GetProductSizeById(bonusProduct.Id);

            PluginContext.Log.Info("Добавление продуктов");
            if (bonusBuy.BonusAmount > 999)
            {
                for (var i = 0; i < bonusBuy.BonusAmount / 999; i++)
                    editSession.AddOrderProductItem(999, bonusProduct, orderStub, guestStub, size, OrderItemCourse.Main);
                if (bonusBuy.BonusAmount % 999 != 0)
                    editSession.AddOrderProductItem(bonusBuy.BonusAmount % 999, bonusProduct, orderStub, guestStub, size, OrderItemCourse.Main);
            }
            else
                editSession.AddOrderProductItem(bonusBuy.BonusAmount, bonusProduct, orderStub, guestStub, size, OrderItemCourse.Main);

            PluginContext.Log.Info("Отправка заказа в iikoFront");
            // The submit result is not kept; the order is read again by id to get its Number for
            // the log.
            PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCaltezaUserCredentials(), editSession);

            var updatedOrder = PluginContext.Operations.GetOrderById(orderId);

            await BindCardToOrder(updatedOrder.Id, bonusBuy.Card);

            PluginContext.Log.Info($"Добавлены бонусы в заказ:{updatedOrder.Number} Номер карты: {card.Number} guid карты: {card.RefCard}");
        }

        /// <summary>
        /// Adds one card product that matches the card's value to an existing New order and caches
        /// the activation under that order id; unlike the bonus path, no card is bound.
        /// </summary>
        public async Task AddCardActivationToOrder(Guid orderId, CardActivation cardActivation)
        {
            if (!OrderExists(orderId)) throw new InvalidOperationException("Заказ не существует в iikoFront");

            var card = await _apiClient.GetCard(cardActivation.Card);
            ValidateCardForActivation(card);
            // RefCard is copied onto the request so the cached activation carries the card guid.
            cardActivation.RefCard = card.RefCard;

            var order = PluginContext.Operations.GetOrderById(orderId);
            if (order.Status != OrderStatus.New) throw new InvalidOperationException("Заказ в статусе пречек или закрыт. Невозможно произвести изменения");
            PluginContext.Log.Info("Начато изменение заказа для пополнения карты Csc");

            IOrderStub orderStub = order;
            var guestStub = order.Guests.First();

            var editSession = PluginContext.Operations.CreateEditSession();

            PluginContext.Log.Info("Идет поиск продукта для активации карты");
            var cardProduct = PluginContext.Operations.GetActiveProducts()
                .Where(p => p.Name.Contains(Settings.Default.CscCardProductName))
                .Single(p => (int)p.Price == (int)card.Value);
            var size = PluginContext.Operations.GetProductSizeById(cardProduct.Id);

            PluginContext.Log.Info("Добавление продуктов");
            editSession.AddOrderProductItem(1, cardProduct, orderStub, guestStub, size, OrderItemCourse.Main);

            PluginContext.Log.Info("Отправка заказа в iikoFront");
            PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCaltezaUserCredentials(), editSession);

            // Cached right after the submit and before the order is read again, so the activation
            // is stored even if that read fails.
            _activations.AddOrUpdate(orderId, cardActivation);

            var updatedOrder = PluginContext.Operations.GetOrderById(orderId);

            PluginContext.Log.Info($"В заказ:{updatedOrder.Number} добавлена карта для активации Номер карты: {card.Number} guid карты: {card.RefCard}");
        }

        public bool OrderExists(Guid orderId) =>
            PluginContext.Operations.TryGetOrderById(orderId) != null;

        /// <summary>
        /// Looks up the card by the raw card string, caches it against the order id and returns it;
        /// an unknown card throws before the cache is touched. The order id itself is not checked
        /// here.
        /// </summary>
        public async Task<LoyaltyCardInfo> BindCardToOrder(Guid orderId, string cardInfo)
        {
            var card = await _apiClient.GetCard(cardInfo);
            if (card == null) throw new InvalidOperationException("Карта не существует в csc");

            _cardBindings.AddOrUpdate(orderId, card);
            PluginContext.Log.Info($"К заказу {orderId} привязана карта {card.Number}");
            return card;
        }

        /// <summary>
        /// When no card is bound, the result is whatever TryGetById writes to its out argument.
        /// </summary>
        public LoyaltyCard GetBindedCardToOrder(Guid orderId)
        {
            _cardBindings.TryGetById(orderId, out var bindedCard);
            return bindedCard;
        }

        /// <summary>
        /// Does nothing when the order has no bound card. Otherwise it fetches the card again by
        /// RefCard so the balance is current, validates the order and then the card, and caches the
        /// payment only if both pass.
        /// </summary>
        public async Task PayOrder(Guid orderId, LoyaltyPayment payment)
        {
            if (_cardBindings.TryGetById(orderId, out var card))
            {
                card = await _apiClient.GetCardByGuid(card.RefCard);

                ValidateOrderForPayment(orderId);
                // Order checks run first, so a closed order is reported even when the card is also
                // invalid.
                ValidateCardForPayment((LoyaltyCardInfo)card, payment);

                _payments.AddOrUpdate(orderId, payment);

                PluginContext.Log.Info($"К заказу {orderId} привязана оплата картой {card.Number} на сумму {payment.Sum}");
            }
        }

        private void SetOrderType(IEditSession editSession, INewOrderStub newOrder)
        {
            var orderTypes = PluginContext.Operations.GetOrderTypes();

            var commonOrderType = orderTypes.FirstOrDefault(t => t.IsActive && t.OrderServiceType == OrderServiceType.Common);
            if (commonOrderType != null)
                editSession.SetOrderType(commonOrderType, newOrder);
        }

        /// <summary>
        /// Flags are int-coded: Active 0, Blocked 1 or IsBonusAllowed 0 each reject. The sum may
        /// equal the card value, so a value of 300 allows a payment of 300 but not 301.
        /// </summary>
        private void ValidateCardForPayment(LoyaltyCardInfo card, LoyaltyPayment payment)
        {
            if (card == null) throw new InvalidOperationException("Карта не существует в csc");
            if (payment == null) throw new ArgumentNullException(nameof(payment));

            if (card.Active == 0)
                throw new InvalidOperationException("Карта не активирована");
            if (card.Blocked == 1)
                throw new InvalidOperationException("Карта заблокирована");
            if (card.IsBonusAllowed == 0)
                throw new InvalidOperationException("Оплата бонусами другой валюты запрещена");
            if (payment.Sum > card.Value)
                throw new InvalidOperationException("Недостаточно бонусов для оплаты.");
        }

        /// <summary>
        /// Same checks as for payment, without the balance comparison.
        /// </summary>
        private void ValidateCardForBonusBuy(LoyaltyCardInfo card)
        {
            if (card == null) throw new InvalidOperationException("Карта не существует в csc");
            if (card.Active == 0)
                throw new InvalidOperationException("Карта не активирована");
            if (card.Blocked == 1)
                throw new InvalidOperationException("Карта заблокирована");
            if (card.IsBonusAllowed == 0)
                throw new InvalidOperationException("Покупка бонусов для карт другой валюты запрещена");
        }

        /// <summary>
        /// Activation requires the opposite state to payment: a card with Active 1 is refused, and
        /// so is one with IsOur 0.
        /// </summary>
        private void ValidateCardForActivation(LoyaltyCardInfo card)
        {
            if (card == null) throw new InvalidOperationException("Карта не существует в csc");
            if (card.Active == 1)
                throw new InvalidOperationException("Карта уже активирована");
            if (card.Blocked == 1)
                throw new InvalidOperationException("Карта заблокирована");
            if (card.IsBonusAllowed == 0)
                throw new InvalidOperationException("Активация карт другой валюты запрещена");
            if (card.IsOur == 0)
                throw new InvalidOperationException("Активация карт чужих кофеен запрещена");
        }

        /// <summary>
        /// Rejects Closed or Deleted orders, and any order that already holds a bonus product item,
        /// so bonuses cannot be paid for with bonuses. Only product items are inspected; other item
        /// kinds are skipped.
        /// </summary>
        private void ValidateOrderForPayment(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                throw new InvalidOperationException("Заказ закрыт. Невозможно добавить оплату");

            var orderItems = new List<IOrderProductItem>();
            foreach (var item in order.Items)
                if (item is IOrderProductItem productItem) orderItems.Add(productItem);

            if (orderItems.Any(p => p.Product.Name.Contains(Settings.Default.BonusProductName)))
                throw new InvalidOperationException("Покупка бонусов за бонусы запрещена");
        }

        /// <summary>
        /// Returns a one-table list for a known table id and null otherwise; the table is fetched
        /// again with GetTableById rather than reusing the Try result.
        /// </summary>
        private List<ITable> GetIikoTablesById(Guid tableId)
        {
            var table = PluginContext.Operations.TryGetTableById(tableId);

            if (table != null)
                return new List<ITable> { PluginContext.Operations.GetTableById(tableId) };

            return null;
        }
    }
}
