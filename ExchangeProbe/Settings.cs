/*
 * Reads typed values from the application's appSettings section, converting the stored string with
 * Convert.ChangeType.
 */
using System;
using System.Configuration;

namespace ExchangeProbe
{
    public class Settings<T>
    {
        /// <summary>
        /// With allowNulls, a missing key passes null to ChangeType, which returns null for
        /// reference types such as string but fails for value types. Any conversion failure is
        /// rethrown as ConfigurationErrorsException naming the key.
        /// </summary>
        public static T GetValue(string key, bool allowNulls)
        {
            object value = ConfigurationManager.AppSettings[key];

            if (!allowNulls && value == null)
            {
                throw new ConfigurationErrorsException("Configuration setting '" + key + "' doesn't exist!");
            }

            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception ex)
            {
                throw new ConfigurationErrorsException("Configuration setting '" + key + "' is not convertible to " + typeof(T).Name + "!", ex);
            }
        }

        /// <summary>
        /// Strict form: a missing key throws.
        /// </summary>
        public static T GetValue(string key)
        {
            return GetValue(key, false);
        }
    }
}
