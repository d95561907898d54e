using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LormeDor.Front.Plugins.CaltezaPosServer.CaltezaApiClient;
using Newtonsoft.Json;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Orders;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Services
{
    /// <summary>
    /// Пул заказов, не смогших отправиться
    /// </summary>
    internal class FailedRequestsPool
    {
        #region Fields

        /// <summary>
        /// Отправщик запросов в Api
        /// </summary>
        private readonly IApiClient _apiClient = new ApiClient();

        /// <summary>
        /// Пул отклоненных запросов
        /// </summary>
        private List<CaltezaOrder> _ordersToSend = new List<CaltezaOrder>();

        /// <summary>
        /// Кеш файла с невозвращенными заказами
        /// </summary>
        private readonly string _orderToReturnCachePath = Path.Combine(
            PluginContext.Integration.GetDataStorageDirectoryPath(), "ordersToReturnPool.json");

        /// <summary>
        /// Кеш файла с неотправленными заказами
        /// </summary>
        private readonly string _orderToSendCachePath = Path.Combine(
            PluginContext.Integration.GetDataStorageDirectoryPath(), "ordersToSendPool.json");

        /// <summary>
        /// Пул неотправленных возвратов (номер заказа, время его закрытия)
        /// </summary>
        private List<Tuple<int, DateTime>> _returnsToSend = new List<Tuple<int, DateTime>>();

        #endregion

        /// <summary>
        /// Создает сервис для пула
        /// </summary>
        public FailedRequestsPool()
        {
            //При инициализации загружаем кеш
            if (File.Exists(_orderToSendCachePath))
            {
                // The whole pending-order list is restored from disk; a file holding the JSON
                // literal null gives null, which is replaced so later Add and Select calls have a
                // list to work on.
                _ordersToSend = JsonConvert.DeserializeObject<List<CaltezaOrder>>(File.ReadAllText(_orderToSendCachePath));
                if (_ordersToSend == null) _ordersToSend = new List<CaltezaOrder>();
                PluginContext.Log.Info($"В пуле {_ordersToSend.Count} неотправленных  заказов.");
            }

            if (File.Exists(_orderToReturnCachePath))
            {
                // Each return is kept as order number plus close time, the two values ReturnOrder
                // is called with, so no IOrder is needed after a restart.
                _returnsToSend =
                    JsonConvert.DeserializeObject<List<Tuple<int, DateTime>>>(File.ReadAllText(_orderToReturnCachePath));
                if (_returnsToSend == null) _returnsToSend = new List<Tuple<int, DateTime>>();
                PluginContext.Log.Info($"В пуле {_returnsToSend.Count} неотправленных возвратов.");
            }
        }

        #region Methods

        /// <summary>
        /// Пытается отправить заказа из пула
        /// </summary>
        /// <returns>True если отправлен успешно</returns>
        private async Task<bool> TrySendOrder(CaltezaOrder order)
        {
            try
            {
                // Any exception from the API counts as a failure; the order stays in the list and
                // is written back to disk for the next attempt.
                await _apiClient.PostOrder(order);
                PluginContext.Log.Info($"Из пула успешно отправлен заказ (заказ №{order.Number} время открытия: {order.DateOpen})");
                // The order is removed from the list that SendAll copied; sends finish on pool
                // threads at once, so removals and writes of the list take its lock.
                lock (_ordersToSend) _ordersToSend.Remove(order);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries to send one return from the pool; on success it is taken out of the list, on any
        /// exception it stays and false is returned.
        /// </summary>
        private async Task<bool> TrySendReturn(Tuple<int, DateTime> order)
        {
            try
            {
                await _apiClient.ReturnOrder(order.Item1, order.Item2);
                PluginContext.Log.Info($"Из пула успешно отправлен возврат (заказ №{order.Item1})");
                lock (_returnsToSend) _returnsToSend.Remove(order);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Guards against overlapping runs of SendAll; the check and the set are separate steps, so
        /// the flag only blocks a call that arrives after it has been set.
        /// </summary>
        private volatile bool _sendIsRunning = false;

        /// <summary>
        /// Пробует отправить все заказы из пула
        /// </summary>
        public async Task SendAll()
        {
            // A second call while a send is in progress logs and returns without waiting for the
            // first run.
            if (_sendIsRunning)
            {
                PluginContext.Log.Info("Отправка из пула уже инициирована.");
                return;
            }

            _sendIsRunning = true;
            // The flag is cleared on every exit, also when writing the pool throws, or every later
            // SendAll would return at once.
            try
            {
                PluginContext.Log.Info($"Заказов в пуле: {_ordersToSend.Count}");

                // Every pending order is posted at once, not one after another; with three orders,
                // three requests are in flight together. They start from a copy taken under the
                // list's lock, as a send that fails meanwhile adds to the list.
                List<CaltezaOrder> ordersToSend;
                lock (_ordersToSend) ordersToSend = _ordersToSend.ToList();
                var orderSendTasks = ordersToSend.Select(TrySendOrder).ToList();
                var sendResults = await Task.WhenAll(orderSendTasks);

                // Returns are held back while any order is still unsent, so a return is not sent
                // ahead of an order that remains in the pool.
                if (sendResults.Any(c => c == false))
                {
                    SerializePool();
                    PluginContext.Log.Warn($"Часть заказов из пула не отправилась, неуспешно:{sendResults.Count(r => !r)} успешно:{sendResults.Count(r => r)}");
                    return;
                }

                PluginContext.Log.Info($"Возвратов в пуле: {_returnsToSend.Count}");
                
                List<Tuple<int, DateTime>> returnsToSend;
                lock (_returnsToSend) returnsToSend = _returnsToSend.ToList();
                var orderReturnTasks = returnsToSend.Select(TrySendReturn).ToList();
                var returnResults = await Task.WhenAll(orderReturnTasks);

                // Failed returns are only logged here; the list is saved again after this block in
                // both cases.
                if (returnResults.Any(c => c == false))
                {
                    SerializePool();

                    PluginContext.Log.Warn($"Часть возвратов из пула не отправилась, неуспешно:{returnResults.Count(r => !r)} успешно:{returnResults.Count(r => r)}");
                }

                SerializePool();
            }
            finally
            {
                _sendIsRunning = false;
            }
        }

        /// <summary>
        /// Сохраняет пулы с заказами и возвратами на диск
        /// </summary>
        private void SerializePool()
        {
            // Both lists are rewritten in full, so the files always mirror what is left in memory
            // after a send.
            lock (_ordersToSend) File.WriteAllText(_orderToSendCachePath, JsonConvert.SerializeObject(_ordersToSend));
            lock (_returnsToSend) File.WriteAllText(_orderToReturnCachePath, JsonConvert.SerializeObject(_returnsToSend));
        }
        
        /// <summary>
        /// Добавляет заказ в тект пула
        /// </summary>
        public void AddOrder(CaltezaOrder order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // The file is rewritten after every add so a queued order survives a restart before
            // SendAll runs.
            lock (_ordersToSend)
            {
                _ordersToSend.Add(order);
                File.WriteAllText(_orderToSendCachePath, JsonConvert.SerializeObject(_ordersToSend));
            }
        }

        /// <summary>
        /// Добавляет возврат в тект пула
        /// </summary>
        /// <param name="order"></param>
        public void AddReturn(IOrder order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // CloseTime is read through Value, so the order must already be closed; with no close
            // time this throws InvalidOperationException and nothing is queued.
            lock (_returnsToSend)
            {
                _returnsToSend.Add(new Tuple<int, DateTime>(order.Number, order.CloseTime.Value));
                File.WriteAllText(_orderToReturnCachePath, JsonConvert.SerializeObject(_returnsToSend));
            }
        }

        #endregion
    }
}
