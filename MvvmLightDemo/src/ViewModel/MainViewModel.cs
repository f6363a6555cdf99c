using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using MvvmLightDemo;

namespace MvvmLightDemo.ViewModel
{
  /// <summary>
  /// This class contains properties that the main View can data bind to.
  /// <para>
  /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
  /// </para>
  /// <para>
  /// You can also use Blend to data bind with the tool's support.
  /// </para>
  /// </summary>
  public class MainViewModel : ViewModelBase
  {
    IDemoDataService _dataService;
    string _message;
    Customer _currentCustomer;

    /// <summary>
    /// Initializes a new instance of the MainViewModel class.
    /// </summary>
    public MainViewModel(IDemoDataService dataService) {
    	_dataService = dataService;
      Customers = new ObservableCollection<Customer>();
      Message = "... Loading ...";
      // Loading starts in the constructor; the status stays "... Loading ..." until a callback
      // replaces it.
      _dataService.LoadCustomers(CustomersLoaded, CustomerLoadFailed);
    }

    /// <summary>
    /// Runs on the async completion for the runtime service, or during construction for the design
    /// service.
    /// </summary>
    void CustomersLoaded(IEnumerable<Customer> customers) {
    	foreach(Customer cust in customers) {
    		Customers.Add(cust);
    	}
    	// An empty result leaves CurrentCustomer null.
    	CurrentCustomer = customers.FirstOrDefault();
    	Message = "Customers loaded.";
    }

    void CustomerLoadFailed(Exception except) {
    	// The failure text replaces the loading message; Customers stays empty.
    	Message = "Customer Load Failed: " + except.Message;
    }


    public ObservableCollection<Customer> Customers {
      // The collection is created once and only filled, so bindings to it stay valid.
      get; private set;
    }

    public string Message {
      get {
        return _message;
      }
      set {
        _message = value;
        // The property name string must match Message exactly or bound views will not refresh.
        RaisePropertyChanged("Message");
      }
    }

    public Customer CurrentCustomer {
      get {
        return _currentCustomer;
      }
      set {
        _currentCustomer = value;
        // The property name string must match CurrentCustomer exactly or bound views will not
        // refresh.
        RaisePropertyChanged("CurrentCustomer");
      }
    }
  }
}
