/*
 * Holds a static switch for custom disabled-state colors; when it is on, SetCustomColors gives a
 * repository item's disabled appearance a fixed foreground color.
 */
#region Using directives

using System.Windows.Forms;
using System.Drawing;
using DevExpress.XtraEditors.Repository;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {
  public class DevExpressFns {

    
    private static bool msUseCustomDisabledColors = true;
    private static Color msDisabledBackColor = Color.Gainsboro;
    private static Color msDisabledForeColor = Color.Black;

    /// <summary>
    /// The flag is shared static state, so a change affects only items styled after it, not items
    /// already styled.
    /// </summary>
    public static bool UseCustomDisabledColors {
      get { return msUseCustomDisabledColors; }
      set { msUseCustomDisabledColors = value; }
    }
    
    internal static void SetCustomColors(RepositoryItem pProperties) {
      if(UseCustomDisabledColors) {
        pProperties.AppearanceDisabled.ForeColor = Color.FromArgb(88, 88, 88);
      }
    }

    /// <summary>
    /// The private constructor prevents instances; the other members are static.
    /// </summary>
    private DevExpressFns() { }
  }
}
