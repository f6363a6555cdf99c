/*
 * Opens the editor window at startup, loading the file named by the first command-line argument
 * when that file exists, and sends application exit through the window's exit command.
 */
using System.Windows;
using FensaFen.DevTools.ConfigEditor;
using System.IO;


namespace ConfigEditor {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {

        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            if (e.Args != null && e.Args.Length != 0 && File.Exists(e.Args[0])) {
                _editor = new ConfigurationEditor(e.Args[0]);
            }
            else {
                _editor = new ConfigurationEditor();
            }
            _editor.Show();
        }

        protected override void OnExit(ExitEventArgs e) {
            // The exit command targets the window created at startup and passes false as its
            // parameter.
            ConfigurationEditor.ExitCommand.Execute(false, _editor);
            base.OnExit(e);
        }

        private ConfigurationEditor _editor;
    }
}
