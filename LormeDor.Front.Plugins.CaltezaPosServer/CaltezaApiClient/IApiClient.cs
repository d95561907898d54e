/*
 * Card lookup and order submission operations for the loyalty API; CardsController receives this
 * interface through its constructor, and ApiClient implements it.
 */
using System;
using System.Threading.Tasks;

namespace LormeDor.Front.Plugins.CaltezaPosServer.CaltezaApiClient
{
    public interface IApiClient
    {
        Task<LoyaltyCardInfo> GetCardByGuid(Guid refCard);
        Task<LoyaltyCardInfo> GetCardByNumber(string cardNumber);
        Task PostOrder(CaltezaOrder order);
        Task ReturnOrder(int orderNumber, DateTime closeTime);
        /// <summary>
        /// Chooses between the Guid and number lookups from the input's format, returning null when
        /// no card is found.
        /// </summary>
        Task<LoyaltyCardInfo> GetCard(string cardInput);
    }
}
