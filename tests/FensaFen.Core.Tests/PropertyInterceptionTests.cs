/*
 * Tests the property interceptor pipeline. Customer routes Name through two static
 * PropertyInterceptor objects, each given a default action. Static methods marked BeforeSet or
 * AfterGet, together with actions added at run time through
 * PropertyInterceptorManager.CurrentInstance, run around that default action. Every step writes to
 * the static Log, so the order of the entries shows the order in which the code ran. Log is shared
 * by the whole process; AssemblyInfo turns off parallel test runs.
 */
using System.Collections.Generic;
using Xunit;

namespace FensaFen.Core.Tests {
  public class PropertyInterceptionTests {
    public class Customer {
      public static readonly List<string> Log = new List<string>();
      /// <summary>
      /// The first lambda is the default get action and reads the backing field. The second lambda
      /// builds the typed args object that the actions receive.
      /// </summary>
      static readonly PropertyInterceptor<Customer, string, PropertyInterceptorArgs<Customer, string>> NameGetter =
        new PropertyInterceptor<Customer, string, PropertyInterceptorArgs<Customer, string>>("Name", PropertyDirection.Get,
          a => { Log.Add("get"); a.Value = a.Instance._name; }, (i, c) => new PropertyInterceptorArgs<Customer, string>(i, c));
      static readonly PropertyInterceptor<Customer, string, PropertyInterceptorArgs<Customer, string>> NameSetter =
        new PropertyInterceptor<Customer, string, PropertyInterceptorArgs<Customer, string>>("Name", PropertyDirection.Set,
          a => { Log.Add("set " + a.Value); a.Instance._name = a.Value; }, (i, c) => new PropertyInterceptorArgs<Customer, string>(i, c));
      string _name;
      public string Name {
        get { return NameGetter.GetValue(this); }
        set { NameSetter.SetValue(this, value); }
      }

      /// <summary>
      /// Trims the incoming value before the default setter stores it, so "  ann " is stored as
      /// "ann".
      /// </summary>
      [BeforeSet("Name")]
      public static void Trim(PropertyInterceptorArgs<Customer, string> args) {
        Log.Add("before set");
        args.Value = args.Value.Trim();
      }

      /// <summary>
      /// Changes the value the getter returns after the default get has run: "ann" becomes "ANN".
      /// </summary>
      [AfterGet("Name")]
      public static void Upper(PropertyInterceptorArgs<Customer, string> args) {
        Log.Add("after get");
        args.Value = args.Value.ToUpper();
      }
    }

    [Fact]
    public void ActionsRunBeforeAndAfterTheDefaultActionInOrder() {
      var c = new Customer();
      // This action and the next are added through the manager instead of attributes. They end up
      // between the attribute methods, as the expected log shows.
      PropertyInterceptorManager.CurrentInstance.AddAction(new PropertyInterceptorAction<PropertyInterceptorArgs<Customer, string>>(
        typeof(Customer), "Name", PropertyInterceptorMode.AfterSet, a => Customer.Log.Add("after set")));
      PropertyInterceptorManager.CurrentInstance.AddAction(new PropertyInterceptorAction<PropertyInterceptorArgs<Customer, string>>(
        typeof(Customer), "Name", PropertyInterceptorMode.BeforeGet, a => { Customer.Log.Add("before get"); }));

      c.Name = "  ann ";
      var name = c.Name;

      Assert.Equal("ANN", name);
      // Order traced: Trim, default set with the trimmed value, manager AfterSet, manager
      // BeforeGet, default get, Upper.
      Assert.Equal(new[] { "before set", "set ann", "after set", "before get", "get", "after get" }, Customer.Log);
    }

    [Fact]
    public void CancelInABeforeActionSkipsTheDefaultAction() {
      // Guarded's getter reads _value directly, so it shows whether the default setter ever ran.
      var c = new Guarded();
      c.Value = 5;
      // Refuse sets Cancel, the default setter is skipped, and _value stays at its initial 0.
      Assert.Equal(0, c.Value);
    }

    public class Guarded {
      static readonly PropertyInterceptor<Guarded, int, PropertyInterceptorArgs<Guarded, int>> Setter =
        new PropertyInterceptor<Guarded, int, PropertyInterceptorArgs<Guarded, int>>("Value", PropertyDirection.Set,
          a => a.Instance._value = a.Value, (i, c) => new PropertyInterceptorArgs<Guarded, int>(i, c));
      int _value;
      public int Value { get { return _value; } set { Setter.SetValue(this, value); } }

      [BeforeSet("Value")]
      public static void Refuse(PropertyInterceptorArgs<Guarded, int> args) { args.Cancel = true; }
    }

    public class PlainArgs : PropertyInterceptorArgs { }

    [Fact]
    public void ArgsDerivedFromTheUntypedBaseKeepTheirValue() {
      // PlainArgs adds nothing, so Value is stored as an object, and Instance stays null because
      // no instance was given.
      var args = new PlainArgs { Value = 5 };
      Assert.Equal(5, args.Value);
      Assert.Null(args.Instance);
    }
  }
}
