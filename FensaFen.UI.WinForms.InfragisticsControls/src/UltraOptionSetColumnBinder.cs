/*
 * Sets up a grid column for list converters with an UltraOptionSet editor, scoring two less than
 * the standard combo-box fitness.
 */
using System;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.UltraWinEditors;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraOptionSetColumnBinder : UltraGridColumnBinder
  {
    public override Type ControlType
    {
      get { return typeof(UltraOptionSet); }
    }

    protected override double GetBaseFitness(IDataConverter pConverter)
    {
      return GetStandardComboBoxFitness(pConverter) - 2;
    }

    public override object GetColumnEdit()
    {
      return new UltraOptionSet();
    }

    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor)
    {
      base.BindColumn(pBindingDescriptor);
      UltraGridColumn lCol = pBindingDescriptor.Column;
      // A style already set is kept and only Default is replaced; likewise an existing
      // EditorControl stays in place.
      if (lCol.Style == ColumnStyle.Default)
        lCol.Style = ColumnStyle.Edit;

      if (lCol.EditorControl == null)
      {
        UltraOptionSet lUOS = (UltraOptionSet)this.GetColumnEdit();
        lCol.EditorControl = lUOS;
      }
    }
  }
}
