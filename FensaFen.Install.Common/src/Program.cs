/*
 * Turns the stored product key's rights into a process exit code. Main passes an empty key, so
 * InitializeProductKey loads the key from the registry. An invalid key or any thrown exception
 * shows a message box and yields Error; otherwise flags for the granted rights are combined.
 */
using System;
using FensaFen.Core;
using Microsoft.Win32;
using System.Windows.Forms;

namespace FensaFen.Install.Common
{
    /// <summary>
    /// Error is 0, so a zero exit code means failure, while None (1) keeps a valid key with no
    /// rights nonzero.
    /// </summary>
    [Flags]
    public enum Packages { Error = 0, None = 1 << 0, WinClient = 1 << 1, ThirdPartyUIControls = 1 << 2,DateRestricted = 1<<3, SilverLight = 1<<4 }
    static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string productKey = string.Empty;
            Packages installedComponents = InitializeProductKey(productKey);
            return (int) installedComponents;
        }
        private static Packages InitializeProductKey(string productKey)
        {
            try
            {
                var authHelper = AuthHelper.Instance;
                if (productKey == string.Empty)
                {
                    authHelper.InitializeFromRegistry();
                }
                if (!authHelper.ProductKeyInfo.IsValid)
                {
                    MessageBox.Show(authHelper.ProductKeyInfo.AuthorizationMessage);
                    return Packages.Error;
                }
                Packages silverLight = (authHelper.IsAuthorizedFor(AuthorizationRight.SilverLight)) ? Packages.SilverLight : Packages.None;
                Packages winClient = (authHelper.IsAuthorizedFor(AuthorizationRight.WinClient)) ? Packages.WinClient : Packages.None;
                Packages dateRestricted = (authHelper.ProductKeyInfo.IsDateRestricted) ? Packages.DateRestricted : Packages.None;

                // Unset rights contribute None, so the None bit is set unless all three are set;
                // for example, WinClient plus date-restricted gives 8|1|2 = 11.
                return dateRestricted | silverLight | winClient ;
            }
            catch
            {
                MessageBox.Show("Invalid product key");
                return Packages.Error;
            }
        }
    }
}
