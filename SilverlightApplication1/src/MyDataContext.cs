/*
 * Drives a grid page by page from asynchronous entity queries. MyDataContext lazily creates one
 * entity manager and a view over an observable collection. Refresh queries a filtered row count
 * for the pager and the current filtered, sorted page of rows, which replaces the collection's
 * contents. After each load it listens once for the view's CollectionChanged and refreshes again
 * when that fires.
 */
using System;
using Telerik.Windows.Data;
using FensaFen.EntityModel;
using SilverlightApplication1;
using System.ComponentModel;
using System.Linq;
using System.Collections.Specialized;

namespace SilverlightApplication1
{
    public class MyDataContext
    {
        private NorthwindEntities _Context;
        public NorthwindEntities Context
        {
            get
            {
                if (_Context == null) {
                    _Context = new NorthwindEntities();
                }
                return _Context;
            }
        }
        
        private MyQueryableCollectionView _Data; 
        public MyQueryableCollectionView Data 
        {
            get 
            {
                // _Data must be assigned before Refresh runs, because Refresh reads Data again;
                // calling it earlier would re-enter this getter without end.
                if (_Data == null)
                {
                    var _Collection = new RadObservableCollection<Order_Detail>();
                    _Data = new MyQueryableCollectionView(_Collection);  
                    _Data.PageSize = 10; 

                    Refresh(); 
                }
                return _Data;
            }
        }
        
        private void Refresh()
        {
            var filteredQuery = (EntityQuery<Order_Detail>)((IQueryable)Context.Order_Details).Where(this.Data.FilterDescriptors);
                        
            // The count applies only the filters, not sort or paging, so it covers every matching
            // row rather than one page.
            filteredQuery.Select(o => o).AsScalarAsync().Count()
              .Completed += (sender, args) => { 
                Data.SetTotalItemsCount(args.Result); 
            }; 
            
            ((EntityQuery<Order_Detail>)((IQueryable)Context.Order_Details.OrderBy(o=>o.OrderID))
                .Where(Data.FilterDescriptors)
                .Sort(Data.SortDescriptors)
                .Page(Data.PageIndex, Data.PageSize))
                .ExecuteAsync().Completed += (s, e) => { 
                // The loaded rows are one page of the filtered, sorted sequence; for example,
                // PageIndex 2 with PageSize 10 covers the 21st to 30th rows.
                var coll = (RadObservableCollection<Order_Detail>)this.Data.SourceCollection;
                // Suspending notifications keeps the clear and the refill from being announced row
                // by row.
                coll.SuspendNotifications();
                coll.Clear();
                coll.AddRange(e.Results);
                coll.ResumeNotifications();
                this.Data.CollectionChanged += new NotifyCollectionChangedEventHandler(CollectionChanged);
            };
        }
        
        void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removing with a new delegate works because delegates compare equal by target and
            // method, so this drops the handler added after the last load, and the next completed
            // load adds it again.
            this.Data.CollectionChanged -= new NotifyCollectionChangedEventHandler(CollectionChanged);
            this.Refresh();
        }
    }

    public class MyQueryableCollectionView : QueryableCollectionView
    {
        public MyQueryableCollectionView(System.Collections.IEnumerable source) : base(source)
        {
        }
    
        protected override IQueryable CreateView()
        {
            // Only grouping is layered on the loaded items, since the page already came filtered,
            // sorted and paged from the query.
            IQueryable view = (base.IsGrouped) ? base.QueryableSourceCollection.GroupBy(this.GroupDescriptors) : base.QueryableSourceCollection;
            return view;
        }
    
        /// <summary>
        /// Stays 0 until the count query completes and calls SetTotalItemsCount.
        /// </summary>
        int itemCount = 0;
        internal void SetTotalItemsCount(int count)
        {
          itemCount = count; 
          base.OnPropertyChanged(new PropertyChangedEventArgs("ItemCount"));
          base.OnPropertyChanged(new PropertyChangedEventArgs("TotalItemCount"));
        }
        
        /// <summary>
        /// The empty setter discards assignments from the base class, so SetTotalItemsCount is the
        /// only source of this value.
        /// </summary>
        public override int TotalItemCount { 
          get { return itemCount; } 
          
          protected set {} 
        }
        
        /// <summary>
        /// Returns the queried total, not the loaded rows: with 830 matches and PageSize 10 it
        /// reports 830 while the collection holds 10 rows.
        /// </summary>
        public override int ItemCount {
          get {
            return this.itemCount; 
          }
        }
    }
}
