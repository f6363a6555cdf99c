using System;
using System.Windows.Forms;
using System.Drawing;

namespace FensaFen.UI.WinForms.DotnetControls {
  /// <summary>
  /// Class that supports the binding of a <b>PictureBox</b> control to a <b>DataView</b>.
  /// </summary>
  /// <remarks>
  /// Supports Image and byte[] data. The binding is read-only; a null value is shown
  /// as an empty image.
  /// </remarks>
  public class PictureBoxDataBinder : ControlDataBinder {

    /// <summary>
    /// One shared 1x1 bitmap stands for an empty value and is recognised by reference, so it must
    /// stay the same instance and must not be disposed while bindings use it.
    /// </summary>
    private static Image msNullImage = new Bitmap(1,1);

    #region Binding Property Name

    /// <summary>
    /// Binding property name.
    /// </summary>
    /// <remarks>
    /// This property identifies the PictureBox property that is databound, <c>Image</c>.
    /// </remarks>
    public override string BindingPropertyName {
      get { return "Image"; }
    } // BindingPropertyName

    #endregion Binding Property Name

    #region Control Type

    /// <summary>
    /// Control type.
    /// </summary>
    /// <remarks>
    /// This property identifies the PictureBox control type that is supported by this binder.
    /// </remarks>
    public override Type ControlType {
      get { return typeof(PictureBox); }
    } // ControlType

    #endregion Control Type

    #region Base Class Overrides

    /// <summary>
    /// Calculates the fitness of this binder for the DataConverter type provided.
    /// </summary>
    /// <remarks>
    /// Refer to ControlDataBinder.GetFitness on how fitness is used.
    /// </remarks>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // supports only the Image and byte[] type
      if ((pConverter.DataType != typeof(Image))
        && (pConverter.DataType != typeof(System.Drawing.Image))
        && (pConverter.DataType != typeof(byte[])))
        return UIFitness.None;
      // Image and byte[] data score 81; all other types score 0.
      return 81.0;
    } // GetBaseFitness

    /// <summary>
    /// Allow derived binders to update the binding descriptor before it's
    /// resolved and ultimately created.
    /// </summary>
    /// <param name="pBindingDescriptor">The BindingDescriptor to update.</param>
    /// <remarks>
    /// The PictureBox binding never updates the data source.
    /// </remarks>
    protected override void UpdateBindingDescriptor(BindingDescriptor pBindingDescriptor) {
      // Values never flow from the control back to the data source.
      pBindingDescriptor.DataSourceUpdateMode = DataSourceUpdateMode.Never;
    } // UpdateBindingDescriptor


    /// <summary>
    /// Initialize a control based on a descriptor.
    /// </summary>
    /// <param name="pControl">Control to initialize.</param>
    /// <param name="pDescriptor">ViewDescriptor with control configuration.</param>
    /// <remarks>
    /// Normally this method configures a control based on the available attributes
    /// in the ViewDescriptor. Method is extended to stretch the image of the
    /// PictureBox control.
    /// </remarks>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      PictureBox lControl = (PictureBox)pControl;
      // Stretching fits an image of any size to the control, including the 1x1 empty image.
      lControl.SizeMode = PictureBoxSizeMode.StretchImage;
    } // InitializeControl


    /// <summary>
    /// Handler for binding parse event. Converts data to a form used by the control
    /// data provider.
    /// </summary>
    /// <param name="pSender"></param>
    /// <param name="pArgs"></param>
    /// <remarks>
    /// The empty image is parsed to DBNull; all other values are left to the
    /// base class.
    /// </remarks>
    protected override void ParseHandler(object pSender, ConvertEventArgs pArgs) {
      // check for null image
      if (pArgs.Value is Image) {
        // A reference comparison, so only the shared empty bitmap maps to DBNull; any other 1x1
        // image stays an image.
        if (pArgs.Value == msNullImage) {
          pArgs.Value = System.DBNull.Value;
          return;
        } // if
      } // if
      // let base class handle it
      base.ParseHandler(pSender, pArgs);
    } // ParseHandler
 
    /// <summary>
    /// Handler for binding format event. This happens when data is coming into a field
    /// from a external source and needs to be formatted for the control.
    /// </summary>
    /// <param name="pSender"></param>
    /// <param name="pArgs"></param>
    /// <remarks>
    /// The class which handles the actual binding interface can call this handler to
    /// elect to have the default control configuration format the field's data using
    /// the binding's converter. Method is extended to properly handle the conversion from byte[]
    /// to a native Image.
    /// </remarks>
    protected override void FormatHandler(object pSender, ConvertEventArgs pArgs) {
      // do base functionality
      base.FormatHandler(pSender, pArgs);
      // convert byte array to actual image
      if (pArgs.Value is byte[]) {
        // The stream is not closed, because an Image created by FromStream needs its stream for as
        // long as the image lives. Bytes that cannot be decoded are caught and leave the byte
        // array as the value.
        System.IO.Stream lStream = new System.IO.MemoryStream((byte[])pArgs.Value);
        try {
          pArgs.Value = Image.FromStream(lStream);
        } catch {
        }
      } // if
      // if value is still null or dbnull, set it to the null image
      if ((pArgs.Value == null) || (pArgs.Value == System.DBNull.Value)) {
        // Null and DBNull show as the shared empty image, which ParseHandler turns back into
        // DBNull.
        pArgs.Value = msNullImage;
      } // if
    } // FormatHandler
    #endregion Base Class Overrides
  } // PictureBoxDataBinder
}
