using System;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;

using FensaFen.Util;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// UIDataBinder implementation for FensaFen.UI.WinForms against the DevExpress XtraGrid control suite.
  /// </summary>
  public class XtraGridBinderMap : UIDataBinderMap {

    /// <summary>
    /// A single shared instance backs every static accessor, so fitness adjustments affect all
    /// callers in the process.
    /// </summary>
    private static readonly XtraGridBinderMap msInstance = new XtraGridBinderMap();

    /// <summary>
    /// Gets IXtraGridColumnBinder assiciated with the DataConverter type.
    /// </summary>
    /// <param name="pConverter">FensaFen.UI.DataConverter.</param>
    /// <returns></returns>
    public static XtraGridColumnBinder GetDataBinder(IDataConverter pConverter) {
      // The cast assumes every binder in the map is an XtraGridColumnBinder, which holds because
      // the map is filled only with that base type.
      return (XtraGridColumnBinder)msInstance.GetBinder(pConverter);
    }

    /// <summary>
    /// Gets a UIDataBinder for the Windows Control type.
    /// </summary>
    /// <param name="pControlType">Type of a System.Windows.Forms.Control type.</param>
    /// <returns></returns>
    public static XtraGridColumnBinder GetDataBinder(Type pControlType) {
      // The cast to UIBinderMap selects the control-type lookup overload, which reaches the
      // override below.
      return (XtraGridColumnBinder)((UIBinderMap)msInstance).GetBinder(pControlType);
    }

    /// <summary>
    /// Gets a UIDataBinder by its concrete Type type.
    /// </summary>
    /// <param name="pBinderType">Concrete Type of IUIBinder.</param>
    /// <returns></returns>
    public static new XtraGridColumnBinder GetDataBinderOfType(Type pBinderType) {
      return (XtraGridColumnBinder)msInstance.GetBinderOfType(pBinderType);
    }

    /// <summary>
    /// Allows callers to adjust the fitness of a binder in the map.
    /// </summary>
    /// <remarks>
    /// You may wish to prefer certain flexible binders always to other meant for more
    /// specific scenarios.
    /// </remarks>
    /// <param name="pBinderType">Type of the IUIBinder to adjust.</param>
    /// <param name="pAdjustment">Adjustment factor.</param>
    public static void AdjustFitness(Type pBinderType, double pAdjustment) {
      msInstance.AdjustBinderFitness(pBinderType, pAdjustment);
    }

    /// <summary>
    /// Gets a list of all ControlTypes supported by the binder map.
    /// </summary>
    /// <returns></returns>
    public static IList ControlTypes {
      get {
        return msInstance.GetControlTypes();
      }
    }

    /// <summary>
    /// Gets a list of all Binders known to this binder map.
    /// </summary>
    /// <returns></returns>
    public static IList Binders {
      get {
        return msInstance.GetBinders();
      }
    }

    public static XtraGridBinderMap Instance {
      get {
        return msInstance;
      }
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    private XtraGridBinderMap()
      : base() {
      // Scans this assembly for subclasses of XtraGridColumnBinder to fill the map.
      this.UpdateMap(this.GetType().Assembly, typeof(XtraGridColumnBinder));
    }

    #region Overridden protected IUIBinder methods

    /// <summary>
    /// Allows special rules and criteria to be specified.
    /// </summary>
    /// <param name="pControlType"></param>
    /// <returns></returns>
    public override IUIBinder GetBinder(Type pControlType) {
		  XtraGridColumnBinder binder = (XtraGridColumnBinder)base.GetBinder(pControlType);
      // A ColorEdit control type must get a binder whose preferred control is also a ColorEdit;
      // otherwise no binder is returned, so a generic binder chosen by fitness is never applied to
      // a color editor.
      if (typeof(DevExpress.XtraEditors.ColorEdit).IsAssignableFrom(pControlType)) {
        // Reading PreferredControlType here assumes the base lookup found a binder.
        if (!typeof(DevExpress.XtraEditors.ColorEdit).IsAssignableFrom(binder.PreferredControlType)) {
					return null;
				}
      }
			return binder;
    }

    #endregion
  }
}
