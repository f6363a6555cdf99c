using System.ComponentModel.Composition.Hosting;
using FensaFen.Aop;
using FensaFen.Core.Composition;
using FensaFen.EntityModel;
using PostSharp.Aspects;
using PostSharp.Reflection;
using Xunit;

namespace FensaFen.Aop.Tests {

  /// <summary>
  /// A POCO complex type marked with the aspect, with by hand what the build-time weaver would add:
  /// the aspect instance, the introduced IComplexObject and the property accessors routed to the
  /// aspect's interceptors with a location binding over the backing field.
  /// </summary>
  [ProvideComplexAspect]
  public class Address : IComplexObject {
    readonly ProvideComplexAspectAttribute _aspect;
    string _city;

    public Address() {
      _aspect = new ProvideComplexAspectAttribute { Instance = this };
      _aspect.RuntimeInitializeInstance();
    }

    public string City {
      get {
        var args = new LocationInterceptionArgs(this, "City", new CityBinding());
        _aspect.PropertyGetInterceptor(args);
        return (string)args.Value;
      }
      set {
        var args = new LocationInterceptionArgs(this, "City", new CityBinding()) { Value = value };
        _aspect.PropertySetInterceptor(args);
      }
    }

    public ComplexAspect ComplexAspect { get { return _aspect.ComplexAspect; } }

    public static class PropertyMetadata {
      public static readonly DataEntityProperty<Address, string> City =
        new DataEntityProperty<Address, string>("City", true, false, ConcurrencyStrategy.None, false, null);
    }

    class CityBinding : ILocationBinding {
      public object GetValue(ref object instance, Arguments index) { return ((Address)instance)._city; }
      public void SetValue(ref object instance, Arguments index, object value) { ((Address)instance)._city = (string)value; }
    }
  }

  public class ProvideComplexAspectTests {

    [Fact]
    public void PocoComplexTypeGetsItsComplexAspectAndItsPropertyChangesAreSeen() {
      CompositionHost.Add(new AssemblyCatalog(typeof(Address).Assembly));
      var address = new Address();

      address.City = "Oslo";

      Assert.Same(address, address.ComplexAspect.ComplexObject);
      Assert.Equal("Oslo", address.ComplexAspect.GetValue("City"));
      Assert.Equal("Oslo", address.City);
    }
  }
}
