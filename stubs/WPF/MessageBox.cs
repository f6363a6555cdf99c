// Stand-in for WPF's System.Windows.MessageBox: the message goes to the console.
namespace System.Windows {

  public enum MessageBoxResult { None = 0, OK = 1 }

  public static class MessageBox {
    public static MessageBoxResult Show(string messageBoxText) {
      Console.WriteLine(messageBoxText);
      return MessageBoxResult.OK;
    }
  }
}
