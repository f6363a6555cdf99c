using System;
using System.Linq;
using MvvmLightDemo;
using MvvmLightDemo.ViewModel;

namespace SampleClients {
  /// <summary>
  /// MvvmLightDemo's host: App.xaml would hold the ViewModelLocator as a resource and MainPage bind to its Main;
  /// creating the locator builds MainViewModel, which starts loading the customers.
  /// </summary>
  public static class MvvmLightDemoExample {

    public static MainViewModel Start(UiThread ui) {
      return ui.Invoke(() => new ViewModelLocator().Main);
    }

    /// <summary>What the designer would show: the view model over the design-time service.</summary>
    public static MainViewModel StartInDesigner(UiThread ui) {
      return ui.Invoke(() => new MainViewModel(new DesignDemoDataService()));
    }

    public static bool WaitLoaded(UiThread ui, MainViewModel main) {
      return ui.WaitFor(() => main.Message != "... Loading ...");
    }

    public static void Run(UiThread ui) {
      var main = Start(ui);
      WaitLoaded(ui, main);
      ui.Invoke(() => {
        Console.WriteLine("MvvmLightDemo: " + main.Message + " " + string.Join(", ", main.Customers.Select(c => c.CompanyName)));
        return true;
      });
    }
  }
}
