using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using FensaFen.EntityModel.Tests.Model;
using Xunit;

namespace FensaFen.EntityModel.Tests {
  public class BindingAndValidationTests {

    [Fact]
    public void PropertyChangedEditableObjectErrorInfoVerifierAndInterceptors() {
      var em = TestEnv.NewManager();
      var c = new Customer { Id = 1, Name = "Alpha" };
      em.AttachEntity(c);
      var changed = new List<string>();
      ((INotifyPropertyChanged)c).PropertyChanged += (s, e) => changed.Add(e.PropertyName);

      c.Name = "  Beta ";            // the BeforeSet interceptor trims
      Assert.Equal("Beta", c.Name);
      // Only one notification is raised, for the trimmed value.
      Assert.Equal(new[] { "Name" }, changed);

      var edit = (IEditableObject)c;
      edit.BeginEdit();
      c.Name = "Gamma";
      // CancelEdit returns the name to its value at BeginEdit.
      edit.CancelEdit();
      Assert.Equal("Beta", c.Name);
      edit.BeginEdit();
      c.Name = "Delta";
      edit.EndEdit();
      Assert.Equal("Delta", c.Name);

      // the StringLengthVerifier (max 10) rejects a longer name before it is set
      em.VerifierEngine.DefaultVerifierOptions.ShouldExitOnBeforeSetError = true;
      var errorsChanged = new List<string>();
      ((INotifyDataErrorInfo)c).ErrorsChanged += (s, e) => errorsChanged.Add(e.PropertyName);
      c.Name = "Much too long a name";
      // The rejected value never reached the entity.
      Assert.Equal("Delta", c.Name);
      Assert.True(((INotifyDataErrorInfo)c).HasErrors);
      Assert.NotEmpty(((INotifyDataErrorInfo)c).GetErrors("Name").Cast<object>());
      Assert.NotEqual(String.Empty, ((IDataErrorInfo)c)["Name"]);
      Assert.Contains("Name", errorsChanged);
    }
  }
}
