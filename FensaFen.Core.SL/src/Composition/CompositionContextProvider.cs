using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

namespace FensaFen.Core.Composition {
  ///<summary>An object used to resolve a CompositionContext by name.</summary>  
  [DefaultExport(typeof(ICompositionContextResolver))]
  public class CompositionContextProvider : ICompositionContextResolver {

    ///<summary>Method to retrieve a CompositionContext by name.</summary>
    public CompositionContext GetCompositionContext(string compositionContextName) {
      // Null and empty names both mean the default context.
      if (String.IsNullOrEmpty(compositionContextName)) {
        return CompositionContext.Default;
      }
      // Fake is checked before Default, so if both contexts shared a name the fake one would win.
      // Names compare ordinally and case-sensitively.
      if (compositionContextName == CompositionContext.Fake.Name) {
        return CompositionContext.Fake;
      } else if (compositionContextName == CompositionContext.Default.Name) {
        return CompositionContext.Default;
      } else {
        // Unknown names are left to CompositionContext.GetByName, which looks in the registered contexts.
        TraceFns.WriteLine("Unable to locate a CompositionContext named: " + compositionContextName);
        return null;
      }
    }
  }
}
