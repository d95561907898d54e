/*
 * Order operations used by OrdersController: creating bonus and card-activation orders, adding
 * those items to existing orders, binding a card and reading it back, and paying. The create
 * methods return the new order's Guid, and the card binding returns the full card data from the
 * API.
 */
using System;
using System.Threading.Tasks;

using LormeDor.Front.Plugins.Calteza.Common.Models;

using LormeDor.Front.Plugins.CaltezaPosServer.CaltezaApiClient;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Services
{
    public interface IOrderService
    {
        Task<Guid> CreateOrderForBonuses(BonusBuyOrder bonusBuyOrder);
        Task<Guid> CreateOrderForCardActivation(CardActivationOrder cardActivationOrder);

        Task AddBonusBuyToOrder(Guid orderId, BonusBuy bonusBuy);

        Task AddCardActivationToOrder(Guid orderId, CardActivation cardActivation);
        
        /// <summary>
        /// Synchronous, unlike the operations that may call the remote API.
        /// </summary>
        bool OrderExists(Guid orderId);

        Task<LoyaltyCardInfo> BindCardToOrder(Guid orderId, string cardInfo);

        /// <summary>
        /// Returns the base card type, and OrdersController treats null as no card bound.
        /// </summary>
        LoyaltyCard GetBindedCardToOrder(Guid orderId);

        Task PayOrder(Guid orderId, LoyaltyPayment payment);
    }
}
