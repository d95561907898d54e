/*
 * Stores per-order values of type T keyed by order Guid, can be enumerated as key-value pairs and
 * is disposable; T must be a class with a parameterless constructor.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Services
{
    /// <summary>
    /// Кеширует данные о заказах.
    /// </summary>
    public interface IOrderCache<T> : IDisposable, IEnumerable<KeyValuePair<Guid, T>> where T : class, new()
    {
        bool Contains(Guid orderId);

        /// <summary>
        /// Follows the Try pattern: returns false and leaves param unset for an unknown order id,
        /// instead of throwing.
        /// </summary>
        bool TryGetById(Guid orderId, out T param);

        /// <summary>
        /// A single call both inserts a new entry and replaces an existing one, so callers need not
        /// check Contains first.
        /// </summary>
        void AddOrUpdate(Guid orderId, T param);
    }
}
