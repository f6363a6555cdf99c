namespace FensaFen.UI.WinForms {
  using System.Windows.Forms;

  /// <summary>Container for fitness constants.</summary>
  /// <remarks>Most Fitness constants are ten points larger than the next lowest constant.</remarks>
  public class UIFitness {

    /// <summary>The maximum value for fitness. Used when a control and converter can be no more fit.</summary>
    public const double Maximum = 100;

    /// <summary>The very high fitness value. Is ten points greater than the high fitness value.</summary>
    public const double VeryHigh = 90;

    /// <summary>The high fitness value. Is Twenty points greater than the moderately high fitness value.</summary>
    public const double High = 80;

    /// <summary>The high moderate fitness value. Is Ten points greater than the Moderate fitness value.</summary>
    public const double ModeratelyHigh = 60;

    /// <summary>The moderate fitness value. Is Ten points greater than the moderately low fitness value.</summary>
    public const double Moderate = 50;

    /// <summary>The low moderate fitness value. Is Ten points greater than the Low fitness value.</summary>
    public const double ModeratelyLow = 40;

    /// <summary>The low fitness value. Is ten points greater than the Very Low fitness value.</summary>
    public const double Low = 30;

    /// <summary>The very low fitness value. Is ten points greater than the Minimum fitness value.</summary>
    public const double VeryLow = 20;

    /// <summary>The minimum value for fitness. Is ten points greater than the None.</summary>
    public const double Minimum = 10;

    /// <summary>The minimum a converter and control can be and still be used together.</summary>
    public const double None = 0;

    /// <summary>The amount of increase in fitness applied in the best match test because of a particular condition.</summary>
    /// <remarks>If you wish to make a custom control or converter more fit than any other, use this value to compute a custom
    /// value that will be enough greater than the next highest value to make this converter or control most fit.
    /// </remarks>
    public const double Increment = 1;

    /// <summary>The multiplier for assembly weight.</summary>
    /// <remarks>You can call the UIConverter's <see cref="UIConverter.PreferredAssembly">PreferredAssembly</see> method to provide an assembly name
    /// that is preferred over other assemblies. If a control's assembly matches the UIConverter's PreferredAssembly the assembly
    /// weight to be added to its fitness will be multiplied by this amount before adding it to the UIConverter's fitness value.</remarks>
    public const double PreferredAssemblyWeight = 4;

    /// <summary>Constructs a new UIFitness object.</summary>
    /// <remarks>The UIFitness class is a wrapper of constants, and therefore has a private constructor. </remarks>
    private UIFitness() {
    }
  }
}
