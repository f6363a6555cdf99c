/*
 * Lays out a panel's child controls in a single row or column, starting at Offset and separated by
 * Spacing. Added children go into mBarControls, and their positions go into mLocationMap. When
 * OrderByLocation is set, the list is sorted by those recorded positions, so a child's place in
 * the bar follows where it was put. Each Layout event calls ArrangeControls, which assigns
 * TabIndex and Location in list order. The mPerformingLayout flag keeps those moves from being
 * treated as user moves.
 */
namespace FensaFen.UI.WinForms.DotnetControls {
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A horizontal or vertical panel that layouts its child controls
/// </summary>
/// <remarks>
/// <para>
/// Only basic functionality is implemented here.  Native behavior is to position
/// the child controls to match their current location, adjusting their order and
/// spacing as appropriate.
/// </para>
/// </remarks>
[ToolboxItem(false)]
public class ControlBar : System.Windows.Forms.Panel {
  /// <summary>
  /// Designer container, disposed together with the panel.
  /// </summary>
  private System.ComponentModel.Container components;
       
  #region Properties

  /// <summary>
  /// Gap in pixels between one visible control's far edge and the next control; the first control
  /// sits at mOffset.
  /// </summary>
  private int mSpacing = 8;
  private Point mOffset = new Point(8, 8);

  [Category("Layout (child controls)")]
  [Description("Location of first control.")]
  public Point Offset {
    get {
      return mOffset;
    }

    set {
      mOffset = value;
      // Each geometry setter re-runs layout at once, so the new value shows immediately.
      PerformLayout(this, "Offset");
    }
  }

  [Category("Layout (child controls)")]
  [Description("Spacing between contol borders.")]
  public int Spacing {
    get {
      return mSpacing;
    }

    set {
      mSpacing = value;
      PerformLayout(this, "Spacing");
    }
  }

  private Orientation mOrientation;

  [Category("Layout (child controls)")]
  [Description("Orientation of controls.")]
  public Orientation Orientation {
    get {
      return mOrientation;
    }

    set {
      mOrientation = value;
      PerformLayout(this, "Orientation");
    }
  }
  /// <summary>
  /// Changing this flag does not re-sort by itself; sorting happens on the next add, remove or move
  /// of a child.
  /// </summary>
  private bool mOrderByLocation = true;

  [Category("Layout (child controls)")]
  [Description("Order controls by location.")]
  public bool OrderByLocation {
    get {
      return mOrderByLocation;
    }

    set {
      mOrderByLocation = value;
    }
  }

  protected ArrayList BarControls {
    get {
      return mBarControls;
    }
  }
  #endregion
  #region Member Variables
  /// <summary>
  /// Children in bar order; this order drives both placement and TabIndex.
  /// </summary>
  private ArrayList mBarControls = new ArrayList();
  /// <summary>
  /// Maps each control to its last recorded location, which is the sort key. Outside design mode it
  /// holds positions given by the user or code, not the ones ArrangeControls assigns.
  /// </summary>
  private IDictionary mLocationMap = new Hashtable();
  #endregion
  /// <summary>
  /// Construct a ControlBar.
  /// </summary>
  public ControlBar() {
    InitializeComponent();
    Layout += new LayoutEventHandler(LayoutHandler);
    mLocationChangedHandler = new EventHandler(LocationChangedHandler);
  }

  /// <summary>
  /// Hidden controls still get a TabIndex but take no space. In design mode the assigned slot is
  /// also written to mLocationMap, so the designer's sort key follows the laid-out position.
  /// Example (horizontal, Offset (8,8), Spacing 8, widths 50 and 30): the controls land at x=8 and
  /// x=66, and a third would start at x=104.
  /// </summary>
  protected void ArrangeControls() {
    var i = 0;
    var loc = Offset;

    // Setting Location below raises LocationChanged, and this flag makes LocationChangedHandler
    // ignore those events.
    mPerformingLayout = true;
    foreach (Control control in mBarControls) {
      control.TabIndex = i++;

      if (control.Visible) {
        if (DesignMode) {
          mLocationMap[control] = loc;
        }

        control.Location = loc;
        loc = GetNextLocation(loc, control.Size);
      }
    }
    mPerformingLayout = false;
  }
               
  /// <summary>
  /// Point is a value type, so the caller's point is unchanged. Only the coordinate along the
  /// current Orientation advances, by the control's extent plus Spacing.
  /// </summary>
  protected Point GetNextLocation(Point pLocation, Size pSize) {
    if (Orientation == Orientation.Horizontal) {
      pLocation.X += pSize.Width + Spacing;
    }
    else {
      pLocation.Y += pSize.Height + Spacing;
    }

    return pLocation;
  }

  protected void SortControls() {
    if (OrderByLocation) {
      mBarControls.Sort(new LocationComparer(Orientation, mLocationMap));
    }
  }

  #region Comparer

  /// <summary>
  /// Orders two controls by their recorded location along the orientation axis, left to right or
  /// top to bottom. Equal coordinates compare equal, and ArrayList.Sort does not keep their earlier
  /// relative order.
  /// </summary>
  private class LocationComparer : IComparer {
    private Orientation mOrientation;

    private IDictionary mLocationMap;

    public LocationComparer(Orientation pOrientation, IDictionary pLocationMap) {
      mOrientation = pOrientation;
      mLocationMap = pLocationMap;
    }

    public Orientation Orientation {
      get {
        return mOrientation;
      }

      set {
        mOrientation = value;
      }
    }

    public int Compare(object pA, object pB) {
      // Unboxes the Point recorded for each control, so both controls must already be keys in the
      // map.
      Point locA = (Point) mLocationMap[pA];
      Point locB = (Point) mLocationMap[pB];

      if (mOrientation == Orientation.Horizontal) {
        return locA.X - locB.X;
      }

      return locA.Y - locB.Y;
    }
  }

  #endregion
  #region Event Handlers

  protected void LayoutHandler(object pSender, LayoutEventArgs pArgs) {
    ArrangeControls();
  }

  /// <summary>
  /// The child's current location is recorded before sorting, so it slots in by where it was
  /// placed. Hashtable.Add throws if the same control is already a key.
  /// </summary>
  protected override void OnControlAdded(ControlEventArgs pArgs) {
    Control control = pArgs.Control;

    base.OnControlAdded(pArgs);
    mBarControls.Add(control);
    mLocationMap.Add(control, control.Location);
    SortControls();
    PerformLayout(control, "Parent");
    control.LocationChanged += mLocationChangedHandler;
  }

  protected override void OnControlRemoved(ControlEventArgs pArgs) {
    Control control = pArgs.Control;

    base.OnControlRemoved(pArgs);
    mBarControls.Remove(control);
    mLocationMap.Remove(control);
    PerformLayout(control, "Parent");
    control.LocationChanged -= mLocationChangedHandler;

  }

  private bool mPerformingLayout = false;              
  private EventHandler mLocationChangedHandler;
  
  /// <summary>
  /// Outside a layout pass, a move by the user or code becomes the control's new sort key. The bar
  /// then re-sorts and lays out again, so moving a control past another swaps their slots and it
  /// snaps into its new slot.
  /// </summary>
  protected void LocationChangedHandler(object pSender, EventArgs pArgs) {
    Control control = (Control) pSender;

    if (!mPerformingLayout) {
      mLocationMap[control] = control.Location;
      SortControls();
      PerformLayout(control, "Location");
    }
  }

  #endregion
  #region Methods: Overridden

  /// <summary>
  /// See <see cref="Control.Dispose"/>.
  /// </summary>
  protected override void Dispose(bool disposing) {
    if (disposing) {
      if (components != null) {
        components.Dispose();
      }
    }

    base.Dispose(disposing);
  }

#endregion
#region Methods: Windows Form Designer generated code

  /// <summary>
  /// Required method for Designer support - do not modify
  /// the contents of this method with the code editor.
  /// </summary>
  private void InitializeComponent() { 
    this.Name = "ControlBar";
    this.Size = new System.Drawing.Size(328, 40);
  }

  #endregion
}
}
