using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Extensions;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Services
{
    /// <summary>
    /// Класс кэша данных, основанных на DDGuid заказов
    /// </summary>
    /// <typeparam name="T">Тип кэшируемого объекта</typeparam>
    internal class OrderCache<T> : IOrderCache<T> where T : class, new()
    {
        #region Fields

        /// <summary>
        /// Кэш с данными
        /// </summary>
        private ConcurrentDictionary<Guid, T> _cache = new ConcurrentDictionary<Guid, T>();

        /// <summary>
        /// Путь к файлу кэша
        /// </summary>
        private readonly string _cacheFilePath;

        /// <summary>
        /// Подписка на очистку кэша
        /// </summary>
        private readonly IDisposable _subscription;

        /// <summary>
        /// Блокировка записи файла кэша
        /// </summary>
        private readonly object _fileLock = new object();

        #endregion

        /// <summary>
        /// Создает кэш данных типа <typeparamref name="T"/>
        /// </summary>
        /// <param name="cacheFileName"></param>
        public OrderCache(string cacheFileName)
        {
            if (cacheFileName == null)
                throw new ArgumentNullException(nameof(cacheFileName));
                
            _cacheFilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), cacheFileName);
            
            if (File.Exists(_cacheFilePath))
            {
                PluginContext.Log.Info("Загрузка кэша " + typeof(T).Name + " из файла " + _cacheFilePath + "...");
                // The file is stored as a plain Dictionary and copied into a ConcurrentDictionary,
                // since the concurrent type is what the class works with.
                var cache = JsonConvert.DeserializeObject<Dictionary<Guid, T>>(File.ReadAllText(_cacheFilePath));
                _cache = new ConcurrentDictionary<Guid,T>(cache);
            }

            // The subscription is kept so Dispose can detach the shift-closing cleanup.
            _subscription = PluginContext.Notifications.SubscribeOnCafeSessionClosing(ClearOnCafeClosing);
        }

        /// <summary>
        /// Освобождает подписку на очистку кэша
        /// </summary>
        public void Dispose()
        {
            _subscription.Dispose();
        }

        #region Methods

        /// <summary>
        /// Содержит ли кэш заказ с заданным идентификатором
        /// </summary>
        /// <param name="orderId">Идентификатор заказа</param>
        /// <returns></returns>
        public bool Contains(Guid orderId)
        {
            return _cache.ContainsKey(orderId);
        }

        /// <summary>
        /// Пытается получить данные по идентификатору заказа
        /// </summary>
        /// <param name="orderId">Идентификатор заказа</param>
        /// <param name="param">Найденные данные</param>
        /// <returns></returns>
        public bool TryGetById(Guid orderId, out T param)
        {
            return _cache.TryGetValue(orderId, out param);
        }

        /// <summary>
        /// Добавляет в кэш данные о заказе
        /// </summary>
        /// <param name="orderId">Идентификатор заказа (DDGuid)</param>
        /// <param name="param">Данные к кэшу</param>
        public void AddOrUpdate(Guid orderId, T param)
        {
            if (param == null)
                throw new ArgumentNullException(nameof(param));
            // An existing entry for the same order id is replaced by the new data, not merged.
            _cache.AddOrUpdate(orderId, param, (guid, value) => param);
            // The file is written on a background task so the caller does not wait on disk; the
            // snapshot is taken under the file lock when the task runs, so the last write holds
            // the latest changes.
            Task.Run(() =>
            {
                lock (_fileLock)
                {
                    Dictionary<Guid, T> cache = _cache.ToDictionary(t => t.Key, t => t.Value);
                    File.WriteAllText(_cacheFilePath, JsonConvert.SerializeObject(cache));
                }
            });
        }
        
        /// <summary>
        /// Создает перечислитель для записей кэша
        /// </summary>
        /// <returns></returns>
        public IEnumerator<KeyValuePair<Guid, T>> GetEnumerator()
        {
            // The ConcurrentDictionary enumerator does not throw if entries change during
            // enumeration, but it may or may not show those changes.
            return _cache.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
        
        private void ClearOnCafeClosing(IReceiptPrinter printer, Resto.Front.Api.V5.UI.IProgressBar bar)
        {
            PluginContext.Log.Info("Идет очистка кэша " + _cacheFilePath + " от закрытых и удаленных заказов (закрытие кассовой смены).");
            // Ids of orders that TryGetOrderById cannot find give null and are kept; only orders
            // found as Closed or Deleted are removed.
            _cache.Keys.Select(k => PluginContext.Operations.TryGetOrderById(k))
                       .Where(o => o != null)
                       .Where(o => o.Status == OrderStatus.Closed || o.Status == OrderStatus.Deleted)
                       .ForEach(o => _cache.TryRemove(o.Id, out _));
            
            // The file is rewritten after the cleanup so removed orders do not come back on the
            // next load.
            lock (_fileLock)
            {
                Dictionary<Guid, T> cache = _cache.ToDictionary(t => t.Key, t => t.Value);
                File.WriteAllText(_cacheFilePath, JsonConvert.SerializeObject(cache));
            }
        }
    }
}
