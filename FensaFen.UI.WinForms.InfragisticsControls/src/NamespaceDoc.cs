    namespace FensaFen.UI.WinForms.InfragisticsControls {
    ///<summary>
    /// FensaFen UI classes specific to the Infragistics V17.1 Controls.
    ///</summary>
    public class NamespaceDoc {
    }
}
