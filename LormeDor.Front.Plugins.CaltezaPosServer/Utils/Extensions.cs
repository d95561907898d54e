/*
 * Extension helpers for the operation service. Message methods tag notifications, errors and
 * warnings with a fixed display name, a credential helper authenticates with the PIN from
 * settings, and two small helpers cover collections and strings.
 */
using System.Collections.Generic;
using LormeDor.Front.Plugins.CaltezaPosServer.Properties;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Security;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Utils
{
    internal static class Extensions
    {
        private const string UserFriendlyPluginName = "CSC POS Server";

        /// <summary>
        /// Read once from settings when the class is first used, so later changes to the setting
        /// are not seen in this process.
        /// </summary>
        private static readonly string CaltezaUserPin = Settings.Default.Pin;

        public static void AddNotificationMessage(this IOperationService service, string message)
        {
            service.AddNotificationMessage(message, UserFriendlyPluginName);
        }

        public static void AddErrorMessage(this IOperationService service, string message)
        {
            service.AddErrorMessage(message, UserFriendlyPluginName);
        }

        public static void AddWarningMessage(this IOperationService service, string message)
        {
            service.AddWarningMessage(message, UserFriendlyPluginName);
        }

        /// <summary>
        /// Every call authenticates again with the same PIN; OrderService uses the result for each
        /// SubmitChanges.
        /// </summary>
        public static ICredentials GetCaltezaUserCredentials(this IOperationService service) => service.AuthenticateByPin(CaltezaUserPin);

        /// <summary>
        /// Duplicates collapse into one entry; a null source throws from the HashSet constructor.
        /// </summary>
        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source) => new HashSet<T>(source);

        public static bool IsNullOrEmpty(this string s) => s == null || s.IsEmpty();
    }
}
