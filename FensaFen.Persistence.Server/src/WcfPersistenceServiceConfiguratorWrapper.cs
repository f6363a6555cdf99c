/*
 * Starts and stops the WCF persistence service through reflection. Start first checks that .NET
 * 3.0 is installed, then loads the configurator type by name, finds its public static nested type
 * "Service" and invokes its static Start with the console flag. Once Start has located that nested
 * type, it is remembered, so Stop can invoke the matching static Stop; before that, Stop does
 * nothing.
 */
namespace FensaFen.Persistence.Server
{
    #region Using directives

    using System;
    using System.Reflection;
    using log4net;
    using FensaFen.Util;

    #endregion Using directives

    public static class WcfPersistenceServiceConfiguratorWrapper
    {
        private static Type msServiceType;

        public static void Start (bool pUseConsole)
        {
            // .NET 3.0 WCF is required
            if (!InternalFns.IsNet30Installed())
            {
                throw new FensaFenException(".NET 3.0 is not installed.  You cannot use WCF for communications.");
            }

            Type configuratorType;
            try
            {
                configuratorType = InternalFns.GetFensaFenType("FensaFen.Persistence.Wcf.WcfPersistenceServiceConfigurator", true);
            }
            catch (Exception exc)
            {
                string errorMsg = "WcfPersistenceService could not be loaded.  Ensure that FensaFen.Persistence.Wcf.dll is available.";
                Log.Error(errorMsg, exc);
                // The thrown exception carries only the message; the cause is written to the log.
                throw new FensaFenException(errorMsg);
            }

            // Stored before Start is invoked, so Stop can reach the type even if that call throws.
            msServiceType = configuratorType.GetNestedType("Service", BindingFlags.Static | BindingFlags.Public);
            object[] parameters = new object[] { pUseConsole };
            msServiceType.InvokeMember("Start", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, parameters);
        }

        /// <summary>
        /// Stops the WCF service started by <see cref="Start"/>; does nothing if it was never started.
        /// </summary>
        public static void Stop ()
        {
            if (msServiceType != null)
            {
                msServiceType.InvokeMember("Stop", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, null);
            }
        }

        private static ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
    }
}
