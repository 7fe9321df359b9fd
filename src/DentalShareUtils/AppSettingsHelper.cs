using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using log4net;

namespace DentalShareUtils
{
    /// <summary>
    /// Puts the config overrides a server sends into the program's settings.
    /// </summary>
    public static class AppSettingsHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Sets each parameter whose key names a setting, converted to the setting's type; other
        /// keys and values that do not convert are passed over.
        /// </summary>
        public static void SetParameters(ApplicationSettingsBase settings, IDictionary<String, String[]> parameters)
        {
            foreach (KeyValuePair<String, String[]> parameter in parameters)
            {
                SettingsProperty property = settings.Properties[parameter.Key];
                if (property == null || parameter.Value == null || parameter.Value.Length == 0)
                    continue;
                String value = String.Join(",", parameter.Value);
                try
                {
                    settings[parameter.Key] = TypeDescriptor.GetConverter(property.PropertyType)
                        .ConvertFromString(null, CultureInfo.InvariantCulture, value);
                    log.Info("Setting " + parameter.Key + " = " + value);
                }
                catch (Exception e)
                {
                    log.Warn("Setting " + parameter.Key + " not changed, invalid value " + value + ": " + e.Message);
                }
            }
        }
    }
}
