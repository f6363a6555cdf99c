using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.DotnetControls {
	/// <summary>
	/// Summary description for NullableDatePicker.
	/// </summary>
	[ToolboxItem(true), ToolboxBitmap(typeof(System.Drawing.Bitmap))]
	public class NullableDatePicker : System.Windows.Forms.Control
  {
    #region Public Properties

    /// <summary>
    /// Custom date format string.
    /// </summary>
    [Category("Data"), DefaultValue("d"),
    Description("Custom date format string.")]
    public string FormatString {
      get { return mFormatString; }
      // The new format applies only when Value is next set; text already shown is not reformatted.
      set {
        mFormatString = value;
      } // set
    } // FormatString


		/// <summary>
		/// Returns the child TextBox inside this control.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public TextBox TextBox {
      get { return mTextBox; }
    } // TextBox
    #endregion Public Properties

    #region "Borrowed" Date Code

		/// <summary>
		/// Gets or sets the DateTime value of the control.
		/// </summary>
		/// <returns>The DateTime value of the control.</returns>
		[Bindable(true),
		Category("Data"),
		Description("Gets or sets the DateTime value of the control."),
    DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override string Text {
			// Returns whatever has been typed, which may not be a valid date; setting Text goes
			// through Value, so it is parsed and reformatted.
			get { return mTextBox.Text; }
			set { Value = value; }
		} // Text


		/// <summary>
		/// Gets or sets the DateTime value of the control.
		/// </summary>
		[Bindable(true),
		Category("Data"),
		Description("Gets or sets the DateTime value of the control.")]
		public object Value {
			get { return mValue; }
			set {
			  if (mValue != value) {
          mValue = ParseValue(value);
          // The text box is updated before the events are raised, so ValueChanged and TextChanged
          // handlers read the new text.
          mTextBox.Text = DateToString(mValue);
				  OnValueChanged(EventArgs.Empty);
        } // if
			} // set
		}
		/// <summary>
		/// Occurs when the Value property changes.
		/// </summary>
		[Category("Events"),
    Description("Occurs when the Value property changes.")]
		public event System.EventHandler ValueChanged;

		/// <summary>
		/// Lazy create calendar and form.
		/// </summary>
		private MonthCalendar MonthCalendar {
			// The calendar and its popup form are built together on first use of either property.
			get {
				if (mMonthCalendar == null)
					InitCalendar();
				return mMonthCalendar;
			} // get
		} // MonthCalendar


		/// <summary>
		/// Lazy create calendar and form.
		/// </summary>
		private Form MonthCalendarForm {
			get {
				if (mMonthCalendarForm == null)
					InitCalendar();
				return mMonthCalendarForm;
			} // get
		} // MonthCalendarForm


		/// <summary>
		/// Offset of calendar.
		/// </summary>
		/// <remarks>
		/// Calculates the offset between the origin of the desktop and the 
		/// origin of the MonthCalendarForm window.  We need this, in addition
		/// to the current location, to set the correct location of the
		/// menu form.
		/// </remarks>
		private System.Drawing.Size DesktopOriginOffset {
			// Desktop location minus the screen position of the client origin: desktop (100,100)
			// with client origin at screen (104,127) gives (-4,-27).
			get { return (Size)MonthCalendarForm.DesktopLocation -
          (Size)MonthCalendarForm.PointToScreen(new Point(0,0)); }
		} // DesktopOriginOffset

    /// <summary>
    /// Raises the ValueChanged and TextChanged events.
    /// </summary>
    /// <param name="pArgs"></param>
    protected void OnValueChanged(EventArgs pArgs) {
      if (ValueChanged != null) {
        // ValueChanged always gets EventArgs.Empty; pArgs reaches only TextChanged.
        ValueChanged(this, EventArgs.Empty);
      } // if
      OnTextChanged(pArgs);
    } // OnValueChanged

    private object ParseValue(object pValue) {
      if (DataConverter.IsNull(pValue)) {
        return null;
      } // if
      if (pValue is DateTime) {
        return pValue;
      } // if
      if (pValue is DateTime?) {
        return pValue;
      } // if
      if (pValue is string) {
        return StringToDate((string)pValue);
      } // if
      // Any other type, such as an int, becomes null rather than throwing.
      return null;
    } // ParseValue

    private object StringToDate(string pDateString) {
      object lRtn = null;
      try {
        if (pDateString == null)
          return lRtn;
        // Parsed with the current culture after trimming; text that does not parse, including
        // empty text, yields null instead of an exception.
        lRtn = Convert.ToDateTime(pDateString.Trim());
        return lRtn;
      } catch {
        return lRtn;
      } // try
    } // StringToDate

    private string DateToString(object pDate) {
      if (DataConverter.IsNull(pDate))
        return string.Empty;
      // Only a DateTime is formatted; every other object shows as empty text.
      if (pDate is DateTime)
        return ((DateTime)pDate).ToString(mFormatString);
      return string.Empty;
    } // DateToString

    /// <summary>
    /// Initialize event handlers.
    /// </summary>
    private void InitializeView() {
			// The toggle button has CausesValidation false, so clicking it does not validate the
			// text box first.
			mToggleButton.Click += new EventHandler(CalendarToggleClickHandler);
			mTextBox.Enter += new EventHandler(TextBoxEnterHandler);
      // Validating parses the typed text into Value before this control's own Validating event is
      // raised.
      mTextBox.Validating += new CancelEventHandler(TextBoxValidatingHandler);
      mTextBox.Validated += new EventHandler(TextBoxValidatedHandler);
			Leave += new EventHandler(LeaveHandler);
		} // InitializeView()


		/// <summary>
		/// Sets calendar value by the value of the calendar textbox, if possible.
		/// </summary>
		private void SetCalendarFromTextBox() {
			// Uses the last parsed Value, not the typed text; an empty value opens the calendar on
			// today.
			object lDate = Value;
			if (DataConverter.IsNull(lDate))
				lDate = DateTime.Today;
			try {
        // SetDate throws for a date outside the calendar's MinDate to MaxDate range; today is used
        // then.
        MonthCalendar.SetDate((DateTime)lDate);
			} catch {
        MonthCalendar.SetDate(DateTime.Today);
      } // try
		} // SetCalendarFromTextBox()

		/// <summary>
		/// Resets size and location of the calendar and activates it.
		/// </summary>
		private void ShowCalendar() {
			if (mTextBox.Enabled) {
				// Giving the text box focus runs its Enter handler, which hides any open popup.
				mTextBox.Focus();
				SetCalendarFromTextBox();
        // Positioned before Show, so the popup does not first appear elsewhere.
        UpdateCalendarLocation();
        MonthCalendarForm.Show();
				MonthCalendarForm.ClientSize = MonthCalendar.ClientSize;
				MonthCalendar.Focus();
			}	// if
		} // ShowCalendar()


    /// <summary>
    /// Hide the calendar form and return focus to the textbox.
    /// </summary>
		private void HideCalendar() {
      MonthCalendarForm.Hide();
      mTextBox.Focus();
		} // HideCalendar()


    /// <summary>
    /// Creates the calendar and the form hosting it.
    /// </summary>
		private void InitCalendar() {
			mMonthCalendar = new MonthCalendar();
			mMonthCalendar.DateSelected += 
        new DateRangeEventHandler(CalendarDateSelectedHandler);
			mMonthCalendarForm = new Form();
			// Manual start position lets the DesktopLocation set in UpdateCalendarLocation take
			// effect.
			mMonthCalendarForm.StartPosition = FormStartPosition.Manual;
			mMonthCalendarForm.ShowInTaskbar = false;
			mMonthCalendarForm.Controls.Add(MonthCalendar);
			mMonthCalendarForm.Leave += new EventHandler(CalendarLeaveHandler);
      try {
        // The cast fails when the top-level control is not a Form; the popup then has no owner.
        mMonthCalendarForm.Owner = (Form)TopLevelControl;
      } catch (Exception) {
        // ignore failures to set the owner
      } // try
      try {
        // Without an owner, Owner is null and this throws; the popup then does not close when the
        // window moves.
        mMonthCalendarForm.Owner.LocationChanged +=
                 new EventHandler(CalendarLocationChangedHandler);
      } catch (Exception) {
        // ignore a missing owner form
      } // try
			Leave += new EventHandler(CalendarLeaveHandler);
			mMonthCalendarForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			mMonthCalendarForm.MinimizeBox = false;
			mMonthCalendarForm.MaximizeBox = false;
			mMonthCalendarForm.ControlBox = false;
    } // InitCalendar()


    /// <summary>
    /// Places the calendar form directly below this control.
    /// </summary>
    private void UpdateCalendarLocation() {
      // Puts the popup's client area at this control's bottom-left corner on screen.
      MonthCalendarForm.DesktopLocation =
        PointToScreen(new Point(0, Height)) + DesktopOriginOffset;
    } // UpdateCalendarLocation()
    #endregion "Borrowed" Date Code

    #region Control Handlers
    
    private void LeaveHandler(object pSender, EventArgs pArgs) {
    } // LeaveHandler

    private void TextBoxValidatingHandler(object pSender, CancelEventArgs pArgs) {
      Value = StringToDate(mTextBox.Text);
      // The same CancelEventArgs is passed on, so setting Cancel in a handler keeps focus in the
      // text box.
      OnValidating(pArgs);
    } // TextBoxValidatingHandler

    private void TextBoxValidatedHandler(object pSender, EventArgs pArgs) {
      OnValidated(pArgs);
    } // TextBoxValidatedHandler

    #endregion Control Handlers

		#region Calendar Handlers

		/// <summary>
		/// Monitors focus changes in calendar textbox.
		/// </summary>
		/// <param name="pSender"></param>
		/// <param name="pArgs"></param>
		private void TextBoxEnterHandler(object pSender, EventArgs pArgs) {
			MonthCalendarForm.Hide();
		} // TextBoxEnterHandler()


    /// <summary>
    /// Shows or hides the calendar depending on whether it is visible.
    /// </summary>
    /// <param name="pSender"></param>
    /// <param name="pArgs"></param>
		private void CalendarToggleClickHandler(object pSender, EventArgs pArgs) {
      if (MonthCalendarForm.Visible) {
        HideCalendar();
      } else {
        ShowCalendar();      
      } // if
    } // CalendarToggleClickHandler


    /// <summary>
    /// When the calendar has lost it's focus, close this window.
    /// </summary>
    /// <param name="pSender"></param>
    /// <param name="pArgs"></param>
		private void CalendarLeaveHandler(object pSender, EventArgs pArgs) {
			MonthCalendarForm.Hide();
		} // CalendarLeaveHandler()


    /// <summary>
    /// Closes the calendar popup when the owning form moves.
    /// </summary>
    /// <param name="pSender"></param>
    /// <param name="pArgs"></param>
		private void CalendarLocationChangedHandler(object pSender, EventArgs pArgs) {
      if (MonthCalendarForm.Visible) {
        HideCalendar();
      } // if
    } // CalendarLocationChangedHandler


		/// <summary>
		/// Converts selected date to a string.
		/// </summary>
    /// <param name="pSender">Who sent the call</param>
    /// <param name="pArgs">Standard user event arguments</param>
    /// <remarks>
    /// This method handles the selection of a new date in the calendar's UI,
    /// sets the value, and hides the calendar providing focus back to the
    /// datepicker control.
    /// </remarks>
		private void CalendarDateSelectedHandler(object pSender, DateRangeEventArgs pArgs) {
      // Only the start of the selected range is kept; Validated is raised here because picking a
      // date skips text box validation.
      Value = pArgs.Start;
      OnValidated(EventArgs.Empty);
      MonthCalendarForm.Hide();
			mTextBox.Focus();
		} // CalendarDateSelectedHandler

    #endregion Calendar Handlers

    #region Visual Studio Auto-Generated Code

    // member variables
    // Required designer variable.
    private System.ComponentModel.Container components = null;
    // touchable member variables
    private string mFormatString = "d";
    private System.Windows.Forms.TextBox mTextBox = null;
		private System.Windows.Forms.TextBox bgTextBox;
		private DropDownButton mToggleButton = null;
    private System.Windows.Forms.Form mMonthCalendarForm = null;
    private System.Windows.Forms.MonthCalendar mMonthCalendar = null;
    private System.Object mValue = null;

    public NullableDatePicker() {
      // Must run first, because InitializeView attaches handlers to the child controls created
      // here.
      InitializeComponent();
      InitializeView();
    } // C'tor

    #region Windows Form Designer generated code
    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing ) {
      if( disposing ) {
        if(components != null) {
          components.Dispose();
        } // if
      } // if
      base.Dispose( disposing );
    } // Dispose


    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.mToggleButton = new DropDownButton();
			this.mTextBox = new System.Windows.Forms.TextBox();
			this.bgTextBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// mToggleButton
			// 
			this.mToggleButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.mToggleButton.CausesValidation = false;
			this.mToggleButton.ImageIndex = 0;
			this.mToggleButton.Location = new System.Drawing.Point(150, 2);
			this.mToggleButton.Name = "mToggleButton";
			this.mToggleButton.Size = new System.Drawing.Size(16, 16);
			this.mToggleButton.TabIndex = 1;
			this.mToggleButton.TabStop = false;
			// 
			// mTextBox
			// 
			this.mTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.mTextBox.Location = new System.Drawing.Point(0, 0);
			this.mTextBox.Name = "mTextBox";
			this.mTextBox.Size = new System.Drawing.Size(152, 20);
			this.mTextBox.TabIndex = 0;
			this.mTextBox.Text = "";
			// 
			// bgTextBox
			// 
			this.bgTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.bgTextBox.Location = new System.Drawing.Point(150, 0);
			this.bgTextBox.Name = "bgTextBox";
			this.bgTextBox.Size = new System.Drawing.Size(18, 20);
			this.bgTextBox.TabIndex = 2;
			this.bgTextBox.TabStop = false;
			this.bgTextBox.Text = "";
			// 
			// NullableDatePicker
			// 
			this.Controls.Add(this.mToggleButton);
			this.Controls.Add(this.bgTextBox);
			this.Controls.Add(this.mTextBox);
			this.Size = new System.Drawing.Size(168, 20);
			this.ResumeLayout(false);

		}
		#endregion

    #endregion Visual Studio Auto-Generated Code
	} // NullableDatePicker class
} // FensaFen.UI.WinForms.DotnetControls namespace
