using System;
using System.Collections.Generic;
using System.Configuration;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Properties
{
    /// <summary>
    /// Настройки плагина; значения по умолчанию указывают на эту машину.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Адрес, на котором плагин обслуживает свой HTTP API.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://localhost:9042/")]
        public string WebApiAddress => (string)this[nameof(WebApiAddress)];

        /// <summary>
        /// Адрес сервиса лояльности.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://localhost:9043/")]
        public string ApiPath => (string)this[nameof(ApiPath)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("5000")]
        public int RequestTimeoutMilliseconds => (int)this[nameof(RequestTimeoutMilliseconds)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("1")]
        public string CscId => (string)this[nameof(CscId)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Касса 1")]
        public string Workplace => (string)this[nameof(Workplace)];

        /// <summary>
        /// PIN пользователя, от имени которого плагин изменяет заказы.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("1111")]
        public string Pin => (string)this[nameof(Pin)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Бонусы CSC")]
        public string BonusProductName => (string)this[nameof(BonusProductName)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Карта CSC")]
        public string CscCardProductName => (string)this[nameof(CscCardProductName)];

        /// <summary>
        /// Типы оплат, с которыми заказы не отправляются в сервис лояльности.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("<ArrayOfGuid />")]
        public List<Guid> ExcludePaymentTypes => (List<Guid>)this[nameof(ExcludePaymentTypes)];
    }
}
