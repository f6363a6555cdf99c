using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.DataAnnotations;
using FensaFen.Aop;
using FensaFen.Core.Composition;
using FensaFen.EntityModel;
using PostSharp.Aspects;
using PostSharp.Reflection;
using Xunit;

namespace FensaFen.Aop.Tests {

  /// <summary>
  /// A POCO marked with the aspect, with by hand what the build-time weaver would add: the aspect
  /// instance, the introduced EntityAspect, and the property accessors routed to the aspect's
  /// interceptors with a location binding over the backing field. Its entity properties are declared
  /// as generated entity code declares them.
  /// </summary>
  [ProvideEntityAspect]
  public class Customer : IEntity {
    readonly ProvideEntityAspect _aspect;
    string _name;

    public Customer() {
      _aspect = new ProvideEntityAspect { Instance = this };
      _aspect.RuntimeInitializeInstance();
    }

    internal ProvideEntityAspect Aspect { get { return _aspect; } }

    [Key]
    public int Id { get; set; }

    public string Name {
      get {
        var args = new LocationInterceptionArgs(this, "Name", new NameBinding());
        _aspect.PropertyGetInterceptor(args);
        return (string)args.Value;
      }
      set {
        var args = new LocationInterceptionArgs(this, "Name", new NameBinding()) { Value = value };
        _aspect.PropertySetInterceptor(args);
      }
    }

    public EntityAspect EntityAspect { get { return _aspect.EntityAspect; } }

    public static class PropertyMetadata {
      public static readonly DataEntityProperty<Customer, int> Id =
        new DataEntityProperty<Customer, int>("Id", false, true, ConcurrencyStrategy.None, false, null);
      public static readonly DataEntityProperty<Customer, string> Name =
        new DataEntityProperty<Customer, string>("Name", true, false, ConcurrencyStrategy.None, false, null);
    }

    class NameBinding : ILocationBinding {
      public object GetValue(ref object instance, Arguments index) { return ((Customer)instance)._name; }
      public void SetValue(ref object instance, Arguments index, object value) { ((Customer)instance)._name = (string)value; }
    }
  }

  public class ProvideEntityAspectTests {

    [Fact]
    public void PropertyGetAndSet_AreRoutedThroughTheEntityAspect() {
      // FensaFen.* assemblies are not probed for entity types: the model assembly is added as an
      // application adds one.
      CompositionHost.Add(new AssemblyCatalog(typeof(Customer).Assembly));
      var customer = new Customer();
      var changed = new List<string>();
      ((INotifyPropertyChanged)customer.Aspect).PropertyChanged += (s, e) => changed.Add(e.PropertyName);

      customer.Name = "Ann";

      Assert.Equal("Ann", customer.Name);
      var nameProperty = customer.EntityAspect.EntityMetadata.EntityProperties["Name"];
      Assert.Equal("Ann", customer.EntityAspect.GetValue(nameProperty));
      Assert.Contains("Name", changed);
      Assert.Same(customer, customer.EntityAspect.Entity);
    }
  }
}
