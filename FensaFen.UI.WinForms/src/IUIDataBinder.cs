namespace FensaFen.UI.WinForms {
  using System;

  /// <summary>Interface defining methods a UIBinder will use.</summary>
  public interface IUIDataBinder : IUIBinder {

    /// <summary>The preferred Control Type that this binder handles.</summary>
    Type PreferredControlType { get; set; }

    /// <summary>Gets the fitness of a binder.</summary>
    /// <param name="pConverter">The converter for which to determine the <see cref="UIDataBinder" /> fitness.</param>
    /// <returns>a fitness value; higher values mean a better fit.</returns>
    double GetFitness(IDataConverter pConverter);
  } // IUIDataBinder

  /// <summary>Represents a method that determines whether the given <see cref="UIDataBinder" /> should
  /// be included in a fitness test.</summary>
  public delegate bool IncludeBinderDelegate(IUIDataBinder pBinder);
}
