using GalaSoft.MvvmLight;
using MvvmLightDemo;

namespace MvvmLightDemo.ViewModel
{
  /// <summary>
  /// This class contains static references to all the view models in the
  /// application and provides an entry point for the bindings.
  /// </summary>
  public class ViewModelLocator {
    private MainViewModel _main;
    private IDemoDataService _dataService;
    /// <summary>
    /// Initializes a new instance of the ViewModelLocator class.
    /// </summary>
    public ViewModelLocator() {
      // The static check lets the designer get sample data instead of connecting to the entity
      // server.
      if (ViewModelBase.IsInDesignModeStatic) {
        _dataService = new DesignDemoDataService();
      } else {
        // Create run time view services and models
        _dataService = new DemoDataService();
      }

      // One MainViewModel is built per locator, so its load starts here when the locator is
      // created.
      _main = new MainViewModel(_dataService);
    }

    /// <summary>
    /// Gets the Main property.
    /// </summary>
    public MainViewModel Main {
      get {
        return _main;
      }
    }
  }
}
