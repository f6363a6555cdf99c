using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Browser;

namespace DevForceSilverlightApp {
  public partial class App : Application {
    #region Application Lifecycle

    public App()
    {
      // Handlers are attached before InitializeComponent, so an exception thrown while loading the
      // XAML still reaches Application_UnhandledException.
      this.Startup += this.Application_Startup;
      this.Exit += this.Application_Exit;
      this.UnhandledException += this.Application_UnhandledException;

      InitializeComponent();
    }

    private void Application_Startup(object sender, StartupEventArgs e)
    {
      // MainPage becomes the root visual once, at startup. Silverlight accepts RootVisual only one
      // time.
      this.RootVisual = new MainPage();
    }

    private void Application_Exit(object sender, EventArgs e)
    {

    }

    private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
    {
      // If the app is running outside of the debugger then report the exception using
      // the browser's exception mechanism. On IE this will display it a yellow alert 
      // icon in the status bar and Firefox will display a script error.
      if (!Debugger.IsAttached) {

        // NOTE: This will allow the application to continue running after an exception has been thrown
        // but not handled. 
        e.Handled = true;
        // Reporting is queued on the dispatcher instead of run inline, so the browser call happens
        // after this handler has returned and marked the error handled.
        Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
      }
    }

    private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
    {
      try
      {
        string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
        // Backslashes are doubled first, or the escapes added after them would be doubled again.
        // Double quotes become single quotes so the text cannot end the JavaScript string literal
        // early.
        errorMsg = errorMsg.Replace("\\", "\\\\").Replace('"', '\'').Replace("\r\n", @"\n");
        // Lone carriage returns and line feeds become the two characters \n. A raw line break
        // inside the script's string literal would be a syntax error.
        errorMsg = errorMsg.Replace("\r", @"\n").Replace("\n", @"\n");

        // Throwing inside the page makes the browser show it as a script error. Any failure here
        // is swallowed, so reporting an error can never raise another one.
        System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
      }
      catch (Exception)
      {
      }
    }
    #endregion
  }
}
