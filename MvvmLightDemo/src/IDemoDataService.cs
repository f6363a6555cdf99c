/*
 * Contract for loading customers, reporting either the results or an exception through optional
 * callbacks.
 */
namespace MvvmLightDemo
{
    using System.Collections.Generic;
    using System;
  
    public interface IDemoDataService
    {
        void LoadCustomers(Action<IEnumerable<Customer>> success = null, Action<Exception> fail = null);      
    }
}
