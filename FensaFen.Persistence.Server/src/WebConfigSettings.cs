/*
 * Reads the comma-separated LogParameterTables app setting once, in the static constructor, into a
 * lowercased list that SaveTable matches table names against. An absent setting leaves the list
 * null.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Configuration;
namespace FensaFen.Persistence.Server
{
    public static class WebConfigSettings
    {
        private static ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private static List<string> _logParameterTables;
        public static List<string> LogParameterTables { get { return _logParameterTables; } }

        static WebConfigSettings()
        {
            // LogParameterTables
            string logParameterTables = WebConfigurationManager.AppSettings["LogParameterTables"];

            // Example: "Invoice,Payment" becomes ["invoice", "payment"]; entries are not trimmed.
            _logParameterTables = logParameterTables == null
                ? null
                : logParameterTables.ToString()
                    .ToLower()
                    .Split(',')
                    .ToList();
        }

    }
}
