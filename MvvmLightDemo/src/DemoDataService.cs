/*
 * Supplies customers through one callback contract: the live service queries the entity manager
 * asynchronously, while the design-time service returns made-up customers at once.
 */
namespace MvvmLightDemo {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using FensaFen.EntityModel;

	public class DemoDataService : IDemoDataService {

		public DemoDataService() {
			Manager = new NorthwindIBEntities();
		}

		protected NorthwindIBEntities Manager { get; set; }

		public void LoadCustomers(Action<IEnumerable<Customer>> success = null, Action<Exception> fail = null) {
			// Results are sorted by company name; at most one callback runs, and either may be
			// null.
			Manager.Customers.OrderBy(c => c.CompanyName).ExecuteAsync(op => {
				if (op.CompletedSuccessfully) {
					if(null != success) {
						success(op.Results);
					}
				} else {
					// The operation had an error. 
					if(null != fail) {
						// The error is marked handled only when a fail callback will receive it.
						op.MarkErrorAsHandled();
						fail(op.Error);
					}
				}
			}
			);
		}

	}

	public class DesignDemoDataService : IDemoDataService {

		public void LoadCustomers(Action<IEnumerable<Customer>> success = null, Action<Exception> fail = null) {
			// Runs before this call returns.
			if (null != success) success(CreateDesignCustomers());
		}

		private static void CreateDesignOrders(Customer cust) {
			// create some orders
			var orders = new List<Order>();
			for (int i = 1; i <= 3; ) {
				// With i = 1 this order gets OrderID 1 and "ShipCity 1", but i is already 2 when
				// the date is built.
				orders.Add(new Order { OrderID = i, ShipCity = "ShipCity " + i++, OrderDate = new DateTime(2012, 9, i), Customer = cust });
			}
		}

		private static IEnumerable<Customer> CreateDesignCustomers() {
			var customers = new List<Customer>();

			// Create a sample customer with orders
			var cust1 = new Customer { CustomerID = Guid.NewGuid(), CompanyName = "The Design Width Company Name", Address = "123 Main Street", City = "Anytown", ContactName = "Jane Sample", Phone = "(000) 555 0100 x10", Country = "France" };
			CreateDesignOrders(cust1);
			customers.Add(cust1);
			// create some other customers
			for (int i = 1; i <= 10; ) {
				// Ten customers, "Customer 1" to "Customer 10", follow the sample one.
				var cust = new Customer {CustomerID = Guid.NewGuid(), CompanyName = "Customer " + i++, Country = "USA"};
				customers.Add(cust);
			}

			return customers;
		}
		}
}
