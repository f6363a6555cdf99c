/*
 * Static helpers that derive an opaque colour from another by offsetting or scaling each RGB
 * channel, clamping every channel to 0–255.
 */
using System;
using System.Drawing;

namespace FensaFen.UI.WinForms {
  ///<summary>
  /// NOT Documented
  ///</summary>
  public class ColorFns {
    private ColorFns() { }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public static Color AdjustColor(Color pColor, int pR, int pG, int pB) {
      // Example: R 200 with pR +80 gives 280, clamped to 255.
      pR = Math.Max(0, Math.Min(255, pColor.R + pR));
      pG = Math.Max(0, Math.Min(255, pColor.G + pG));
      pB = Math.Max(0, Math.Min(255, pColor.B + pB));
      return Color.FromArgb(pR, pG, pB);
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public static Color ScaleColor(Color pColor, double pFactor) {
      // Math.Round rounds halves to even, so 0.5 × 5 = 2.5 becomes 2.
      int r = Math.Max(0, Math.Min(255, (int) Math.Round(pColor.R * pFactor)));
      int g = Math.Max(0, Math.Min(255, (int) Math.Round(pColor.G * pFactor)));
      int b = Math.Max(0, Math.Min(255, (int) Math.Round(pColor.B * pFactor)));
      return Color.FromArgb(r, g, b);
    }
  } // Class

} // Namespace
