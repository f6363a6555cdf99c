namespace FensaFen.UI.WinForms {
  using System;
  using System.Collections.Generic;
  using System.Reflection;

  /// <summary>A map of UIBinders and their fitness adapters.</summary>
  /// <remarks>
  /// This map holds <see cref="UIDataBinder" />s and their fitness adapters, where
  /// a fitness adapter is a value that is added to the binder's fitness whenever a
  /// fitness test is performed.
  /// </remarks>
  public abstract class UIDataBinderMap : UIBinderMap {
    private IncludeBinderDelegate mIncludeBinderDelegate;

    /// <summary>Represents the method that determines whether to include a given binder in the fitness determination.</summary>
    public IncludeBinderDelegate IncludeBinderDelegate {
      get { return mIncludeBinderDelegate; }
      set { mIncludeBinderDelegate = value; }
    }

    /// <summary>Gets the best IUIDataBinder to use, given the specified IDataConverter.</summary>
    /// <param name="pConverter">The IDataConverter for the binder to use.</param>
    /// <returns>The IUIDataBinder of choice.</returns>
    public virtual IUIDataBinder GetBinder(IDataConverter pConverter) {
      IUIDataBinder best = null;
      // Starting at zero rather than at the lowest double means null is returned when no included
      // binder scores above zero, including when the map is empty.
      double bestFitness = 0;

      foreach (IUIDataBinder binder in GetBinders()) {
        // A null delegate includes every binder in the test.
        if (this.IncludeBinderDelegate == null || this.IncludeBinderDelegate(binder)) {
          double fitness = binder.GetFitness(pConverter);
          // Adjustments are summed over every registered type the binder's type is assignable to.
          // For example, +5 on a base type and -2 on a derived type yields +3 for the derived
          // binder.
          fitness += GetFitnessAdjustment(binder.GetType());
          // Strict greater-than keeps the first binder found on a tie, so the order GetBinders
          // yields decides ties. A binder whose adjusted fitness is zero or below is never chosen.
          if (fitness > bestFitness) {
            best = binder;
            bestFitness = fitness;
          }
        }
      }
      return best;
    }

    /// <summary>
    /// Clears and removes all UIBinders and Fitness Adjustments from this map.
    /// </summary>
    public override void Clear() {
      base.Clear();
      // Adjustments are cleared along with the binders so that none carry over to binders added
      // later.
      mFitnessAdjustmentMap.Clear();
    }

    /// <summary>
    /// Resets the fitness adjustments. All UIDataBinders revert to their default fitnesses.
    /// </summary>
    public virtual void ResetAllBinderFitnesses() {
      mFitnessAdjustmentMap.Clear();
    }

    /// <summary>Sets the binder fitness for the specified binder type, to be the default fitness of the binder plus the specified adjustment</summary>
    /// <param name="pBinderType">The binder type, which must derive from UIDataBinder.</param>
    /// <param name="pAdjustment">the fitness adjustment for the given binder.</param>
    public virtual void AdjustBinderFitness(Type pBinderType, double pAdjustment) {
      // The indexer replaces any earlier adjustment for this exact type instead of adding to it.
      mFitnessAdjustmentMap[pBinderType] = pAdjustment;
    }

    /// <summary>Sets the binder fitness for all binders from the specified assembly.</summary>
    /// <param name="pBindersAssembly">The Assembly for which to adjust all binder fitnesses.</param>
    /// <param name="pAdjustment">the fitness adjustment for the given binders.</param>
    public virtual void AdjustBinderFitness(Assembly pBindersAssembly, double pAdjustment) {
      // Only the types of binders in the map when this runs get an entry; binders from the
      // assembly added later are not adjusted. The cast throws if an item is not an IUIDataBinder.
      foreach (object o in GetBinders()) {
        Type type = ((IUIDataBinder)o).GetType();
        if (type.Assembly == pBindersAssembly) {
          AdjustBinderFitness(type, pAdjustment);
        }
      }
    }

    /// <summary>Gets the fitness adjustments that will be assigned to the specified binder type whenever a fitness test is performed.</summary>
    /// <param name="pBinderType">The binder type, which must derive from UIDataBinder.</param>
    /// <returns>the fitness adjustment for the given binder.</returns>
    /// <remarks>
    /// The fitness adjustment is the value that is added to the default fitness of a binder to
    /// get the fitness value returned in this map's <see cref="GetBinder" /> method.
    /// Note that the adjustment will be applied to all binders that extend that specified type.
    /// </remarks>
    public virtual double GetFitnessAdjustment(Type pBinderType) {
      double fa = 0;
      // Every entry is scanned on each lookup, so each call costs time in proportion to the number
      // of adjustments set.
      foreach (KeyValuePair<Type, double> pair in mFitnessAdjustmentMap) {
        if (pair.Key.IsAssignableFrom(pBinderType)) {
          fa += pair.Value;
        }
      }
      return fa;
    }

    private Dictionary<Type, double> mFitnessAdjustmentMap = new Dictionary<Type, double>();
  }
}
