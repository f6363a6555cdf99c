/*
 * Main editor window that routes the standard New, Open, Save, Save As and Close commands, plus
 * its own exit, expand/collapse and select-child commands, to a ConfigEditorPresenter. It shows
 * whatever EditItem root the presenter returns by making it the window's DataContext. The
 * presenter is created in the constructor before any command handler can run, and the command
 * bindings are added once the window is initialized. Close and Exit first go through
 * SaveIfModified, which may prompt to save and can stop the operation. Tree-wide actions are
 * delegated to TreeViewFns on the ConfigItemTree control.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;
using FensaFen.Wpf.Controls;

namespace FensaFen.DevTools.ConfigEditor {

  public partial class ConfigurationEditor: Window {

    public ConfigurationEditor() {
      InitializeComponent();

      // Every handler and the file-name constructor depend on Presenter, so it must be set here,
      // right after the markup is loaded.
      Presenter = new ConfigEditorPresenter();
    }

    /// <summary>
    /// Chains to the default constructor so the presenter exists before the file is opened and its
    /// root is bound.
    /// </summary>
    public ConfigurationEditor(String fileName) : this() {
      EditItem newRoot = Presenter.Open(fileName);
      this.DataContext = newRoot;
    }

    public ConfigEditorPresenter Presenter {
      get { return (ConfigEditorPresenter)GetValue(PresenterProperty); }
      set { SetValue(PresenterProperty, value); }
    }

    public static readonly DependencyProperty PresenterProperty =
      DependencyProperty.Register("Presenter", typeof(ConfigEditorPresenter), typeof(ConfigurationEditor));

    protected override void OnInitialized(EventArgs e) {
      base.OnInitialized(e);
      InitializeCommandBindings();
    }

    private void InitializeCommandBindings() {
      CommandBindings.Add(new CommandBinding(ApplicationCommands.New, NewCommand_Executed));
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, OpenCommand_Executed));
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, SaveCommand_Executed));
      CommandBindings.Add(new CommandBinding(ApplicationCommands.SaveAs, SaveAsCommand_Executed));
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, CloseCommand_Executed));
      CommandBindings.Add(new CommandBinding(ConfigurationEditor.ExitCommand, ExitCommand_Executed));
      CommandBindings.Add(new CommandBinding(ConfigurationEditor.ExpandAllCommand, ExpandAllCommand_Executed));
      CommandBindings.Add(new CommandBinding(ConfigurationEditor.CollapseAllCommand, CollapseAllCommand_Executed));

      // The Ctrl+X gesture is added to the static ExitCommand, so it belongs to the command itself
      // rather than to this window's bindings.
      ConfigurationEditor.ExitCommand.InputGestures.Add(new KeyGesture(Key.X, ModifierKeys.Control));

      CommandBindings.Add(new CommandBinding(SelectChildCommand, SelectChildCommand_Executed));
    }

    private void NewCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
      EditItem newRoot = Presenter.New();
      this.DataContext = newRoot;
    }

    private void OpenCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
      Microsoft.Win32.OpenFileDialog dlg = new OpenFileDialog();
      // The dialog opens with "App" as the suggested name; the filter lists config files first and
      // then all files.
      dlg.FileName = "App";
      dlg.DefaultExt = ".config";
      dlg.Filter = "Config Files (*.config)|*.config|All Files (*.*)|*.*";
      // Show open file dialog box
      bool? result = dlg.ShowDialog();

      // Process open file dialog box results
      if (result == true) {
        EditItem newRoot = Presenter.Open(dlg.FileName);
        this.DataContext = newRoot;
      }
    }

    private void CloseCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
      // Cancel stops the close; Yes (after saving) or No (discard) both go on to close the
      // presenter and clear the tree.
      if (SaveIfModified(true) != MessageBoxResult.Cancel) {
        Presenter.Close();
        this.DataContext = null;
      }
    }

    /// <summary>
    /// Returns No when nothing is modified, so callers carry on without any prompt; allowCancel
    /// decides whether the prompt offers Cancel.
    /// </summary>
    private MessageBoxResult SaveIfModified(bool allowCancel) {
      MessageBoxButton buttonType = allowCancel ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo;
      MessageBoxResult result = MessageBoxResult.No;
      if (Presenter.IsModified) {
        String name = Presenter.HasFileName ? Presenter.FileName : "new file";
        result = MessageBox.Show("Save changes to " + name + "?", "Save Changes?", buttonType);
        if (result == MessageBoxResult.Yes) {
          if (Presenter.HasFileName) {
            Presenter.Save();
          } else {
            // The Save As handler does not read its event args, so it can be reused here with
            // null.
            SaveAsCommand_Executed(this, null);
            // Example: an unsaved new file, the user answers Yes, then dismisses Save As;
            // HasFileName is still false, so the result becomes Cancel, or No when cancelling is
            // not allowed.
            if (!Presenter.HasFileName) {
              // The Save As dialog was dismissed, so nothing was saved.
              result = allowCancel ? MessageBoxResult.Cancel : MessageBoxResult.No;
            }
          }
        }
      }
      return result;
    }

    private void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
      Presenter.Save();
    }

    private void SaveAsCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
      Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
      // The dialog is seeded with the current file name; OverwritePrompt makes it ask before
      // replacing an existing file.
      dlg.FileName = Presenter.FileName;
      dlg.DefaultExt = "*.config";
      dlg.Filter = "Config Files (*.config)|*.config|All Files (*.*)|*.*";
      dlg.AddExtension = true;
      dlg.OverwritePrompt = true;
      bool? result = dlg.ShowDialog();

      // Process save file dialog box results
      if (result == true) {
        // Save document
        Presenter.Save(dlg.FileName);
      }
    }

    private void ExitCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
      // A Boolean command parameter can turn off the Cancel option; a missing or non-Boolean
      // parameter allows cancelling. With false, SaveIfModified cannot return Cancel, so the exit
      // goes ahead.
      bool allowCancel = (e.Parameter is Boolean) ? (Boolean)e.Parameter : true;
      if (SaveIfModified(allowCancel) != MessageBoxResult.Cancel) {
        Presenter.Close();
        Presenter.Exit();
      }
    }

    private void ExpandAllCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
      TreeViewFns.ExpandAll(this.ConfigItemTree);
    }

    private void CollapseAllCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
      TreeViewFns.CollapseAll(this.ConfigItemTree);
    }

    public static RoutedUICommand ExitCommand = new RoutedUICommand("Exit", "ExitCommand", typeof(ConfigurationEditor));
    public static RoutedUICommand ExpandAllCommand = new RoutedUICommand("ExpandAll", "ExpandAllCommand", typeof(ConfigurationEditor));
    public static RoutedUICommand CollapseAllCommand = new RoutedUICommand("CollapseAll", "CollapseAllCommand", typeof(ConfigurationEditor));
    public static RoutedUICommand AddCommand = new RoutedUICommand("Add", "AddCommand", typeof(ConfigurationEditor));
    public static RoutedUICommand RemoveCommand = new RoutedUICommand("Remove", "RemoveCommand", typeof(ConfigurationEditor));


    private void SelectChildCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
      // A parameter that is not a string becomes null and is passed on as the child text.
      String childText = e.Parameter as String;
      TreeViewFns.SelectChildOfCurrentSelection(this.ConfigItemTree, childText);
    }

    public static RoutedUICommand SelectChildCommand = new RoutedUICommand("SelectChild", "SelectChildCommand", typeof(ConfigurationEditor));

    /// <summary>
    /// The presenter's XML is refreshed each time this tab is selected, so the tab reflects edits
    /// made in the tree.
    /// </summary>
    private void XmlTabItem_Selected(object sender, RoutedEventArgs e) {
      XmlTab.Focus();
      Presenter.RefreshXml();
    }

    /// <summary>
    /// Focusing the tree brings the edit tab to the front.
    /// </summary>
    private void ConfigItemTree_GotFocus(object sender, RoutedEventArgs e) {
      this.EditTab.IsSelected = true;
    }
  }
}
