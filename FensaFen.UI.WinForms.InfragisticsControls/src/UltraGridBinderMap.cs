/*
 * Holds the single registry of grid column binders, built once on first use by passing this
 * class's assembly and UltraGridColumnBinder to UpdateMap. The static methods forward to that
 * instance and cast its results to UltraGridColumnBinder.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.InfragisticsControls {
  public class UltraGridBinderMap : UIDataBinderMap {
    #region class methods

    public static UltraGridColumnBinder GetDataBinder(IDataConverter pConverter) {
      // A binder of another type makes the cast throw InvalidCastException; a null result stays
      // null.
      return (UltraGridColumnBinder)msInstance.GetBinder(pConverter);
    }

    public static UltraGridColumnBinder GetDataBinder(Type pControlType) {
      return (UltraGridColumnBinder)msInstance.GetBinder(pControlType);
    }

    public static UltraGridColumnBinder GetDataBinderOfType(Type pBinderType) {
      return (UltraGridColumnBinder)msInstance.GetBinderOfType(pBinderType);
    }

    public static void AdjustFitness(Type pBinderType, double pAdjustment) {
      msInstance.AdjustBinderFitness(pBinderType, pAdjustment);
    }

    #endregion

    #region ctor

    private UltraGridBinderMap() {
      // GetType returns the runtime type, this class, so the assembly passed is this class's own.
      UpdateMap(base.GetType().Assembly, typeof(UltraGridColumnBinder));
    }

    #endregion

    #region properties

    public static IList ControlTypes {
      get {
        return msInstance.GetControlTypes();
      }
    }

    public static IList Binders {
      get {
        return msInstance.GetBinders();
      }
    }

    public static UltraGridBinderMap Instance {
      get {
        return UltraGridBinderMap.msInstance;
      }
    }

    #endregion

    public override IUIBinder GetBinder(Type pControlType) {
      return (UltraGridColumnBinder) base.GetBinder(pControlType);
    }

    private static readonly UltraGridBinderMap msInstance = new UltraGridBinderMap();

  }
}
