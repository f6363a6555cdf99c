/*
 * Backs a page with two data sets from one entity manager: an employee list filled once by an
 * async query at construction, and a virtualized order view that fetches pages on demand. The
 * order view is created on first read of Orders. Its total count and first page load in a posted
 * callback. After that, each ItemsLoading event runs a sorted Skip/Take query and loads the rows
 * at the requested index.
 */
namespace DevForceSilverlightApp
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using Telerik.Windows.Data;
    using FensaFen.Core;
    using FensaFen.EntityModel;

    public class MainPageViewModel
    {
        private NorthwindIBEntities mgr;
        private ObservableCollection<Employee> employees;
        private VirtualQueryableCollectionView<Order> orders;

        public MainPageViewModel()
        {
            mgr = new NorthwindIBEntities(true, null, EntityServiceOption.UseDefaultService, null);
            AsyncMainPageViewModel();
        }

        /// <summary>
        /// Employees is assigned before the first await, so it is non-null when the constructor
        /// returns; rows are added after the query completes.
        /// </summary>
        private async void AsyncMainPageViewModel()
        {
            Employees = new ObservableCollection<Employee>();
            EntityQuery<Employee> query = mgr.Employees;
            IEnumerable<Employee> result = await query.ExecuteAsync();
            EnumerableFns.ForEach(result, Employees.Add);
        }

        private async Task LoadData(int startIndex, int itemCount)
        {
            try
            {
                EntityQuery<Order> query = mgr.Orders;
                // Ordering by OrderID before Skip/Take keeps pages stable: startIndex 20 with
                // itemCount 20 yields the 21st to 40th orders by ID.
                IEntityQuery<Order> pageQuery = query.OrderBy(o => o.OrderID).Skip(startIndex).Take(itemCount);
                IEnumerable<Order> items = await mgr.ExecuteQueryAsync(pageQuery);
                Debug.WriteLine(string.Format("loaded items from {0} to {1}", startIndex, startIndex + itemCount));
                Orders.Load(startIndex, items);
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Opa");
            }
        }

        public ObservableCollection<Employee> Employees
        {
            get { return employees; }
            private set { employees = value; }
        }

        public VirtualQueryableCollectionView<Order> Orders
        {
            get
            {
                async Task InitializeOrdersVirtualized()
                {
                    // The total count is set first so the view knows its full size; the first
                    // LoadSize (20) rows then load from index 0.
                    orders.VirtualItemCount = await mgr.Orders.AsScalarAsync().Count();
                    orders.ItemsLoading += OrdersLoading;
                    await LoadData(0, orders.LoadSize);
                }
                if (orders == null)
                {
                    orders = new VirtualQueryableCollectionView<Order> { LoadSize = 20 };
                    // Posting defers the async setup, so the getter returns the empty view at
                    // once.
                    System.Threading.SynchronizationContext.Current.Post(_ => InitializeOrdersVirtualized(), null);
                }
                return orders;
            }
        }

        private async void OrdersLoading(object s, VirtualQueryableCollectionViewItemsLoadingEventArgs e)
        {
            await LoadData(e.StartIndex, e.ItemCount);
        }
    }
}
