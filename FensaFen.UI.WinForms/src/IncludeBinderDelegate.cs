#region Namespace Imports
#endregion

namespace FensaFen.UI.WinForms {
}
