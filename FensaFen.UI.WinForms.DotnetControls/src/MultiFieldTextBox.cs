using System.ComponentModel;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace FensaFen.UI.WinForms.DotnetControls {
  /// <summary>
  /// Class that supports displaying multiple data elements into a single textbox control.
  /// </summary>
  /// <remarks>
  /// This class extends the ControlBar to support multiple controls which contribute to
  /// the same Text property. The Text property for this control returns the text of
  /// each contained control, separated by the Delimiter, e.g. "111"+"."+"12".
  /// </remarks>
  [ToolboxItem(false)]
  public class MultiFieldTextBox : ControlBar {
    #region C'tor

    public MultiFieldTextBox() {
      Offset = new Point(0, 0);
      Spacing = 0;
      Height = 21;
    } // C'tor
    #endregion C'tor

    #region Public Properties

    /// <summary>
    /// Control delimiter between textboxes.
    /// </summary>
    /// <remarks>
    /// This property is used to specify a text between adjacent textboxes kept by this
    /// control. This delimiter may be set based on the development needs of the app, i.e.
    /// the period, ".", for a control that handles a real-number.
    /// </remarks>
    public string Delimiter {
      get { return mDelimiter; }
      set { mDelimiter = value; }
    } // Delimiter


    /// <summary>
    /// Returns the text inside the contained text boxes.
    /// </summary>
    /// <remarks>
    /// This property returns the text for this control; setting it has no effect. This
    /// becomes useful for custom data binders which read the value from this control and
    /// convert it to a database field.
    /// </remarks>
    public override string Text {
      get {
        StringBuilder lRtn = new StringBuilder();
        bool lFirstControl = true;
        foreach (Control lControl in BarControls) {
          if (lFirstControl) {
            lFirstControl = false;
          } else {
            lRtn.Append(mDelimiter);
          }
          // Parts are joined in BarControls order with the Delimiter only between them: "111" and
          // "12" with "." give "111.12", one part has no delimiter and no parts give an empty
          // string.
          lRtn.Append(lControl.Text);
        }
        return lRtn.ToString();
      } // get
      // Writes are ignored, so a two-way binding never changes the contained controls.
      set {
        // no reason to support this
      } // set
    } // Text
    #endregion Public Properties

    #region Member Variables

    /// <summary>
    /// Defaults to a single space; a null Delimiter adds nothing between parts, since appending a
    /// null string appends nothing.
    /// </summary>
    private string mDelimiter = " ";
    #endregion Member Variables
  } // MultiFieldTextBox
}
