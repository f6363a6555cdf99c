using FensaFen.Core;
using FensaFen.Core.Composition;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Primitives;

namespace FensaFen.EntityModel.Security {

  /// <summary>
  /// Resolves and caches one IAuthenticationManager per composition context name, so the
  /// composition engine is queried at most once per name.
  /// </summary>
  internal class AuthenticationManagerHelper {

    /// <summary>
    /// Per-thread static flag, set for the duration of a probe so that a re-entrant call
    /// during LinkAuthentication returns false instead of recursing.
    /// </summary>
    [ThreadStatic]
    private static Boolean _probing;  // Avoid recursion at all costs
    private static Dictionary<string, IAuthenticationManager> _amMap = new Dictionary<string, IAuthenticationManager>();
    private static Object _lock = new Object();


    public static Boolean TryAuthenticationManager(EntityManager em) {
      // Re-entrant calls are refused here; the using block below clears the flag again even when
      // linking throws.
      if (_probing) return false;
      using (new BooleanUsingBlock(b => _probing = b)) {
        var authenticationManager = GetAuthenticationManager(em.CompositionContext);
        return (authenticationManager != null && authenticationManager.LinkAuthentication(em));
      }
    }

    private static IAuthenticationManager GetAuthenticationManager(CompositionContext context) {
      lock (_lock) {
        IAuthenticationManager authenticationManager = null;
        // A cached null is a valid entry, meaning no provider was found for this context name.
        if (_amMap.ContainsKey(context.Name)) {
          _amMap.TryGetValue(context.Name, out authenticationManager);
          return authenticationManager;
        }
        // At most one provider is expected; a missing one yields null rather than an exception.
        var authenticationProvider = CompositionHost.Instance.GetExportedInstance<IAuthenticationProvider>(true, ImportCardinality.ZeroOrOne, CreationPolicy.Any, context);
        if (authenticationProvider != null) {
          authenticationManager = authenticationProvider.GetAuthenticationManager();
          _amMap.Add(context.Name, authenticationManager);
        }
        else {
          _amMap.Add(context.Name, null);  // Remember for the next request that there is no provider (no need to bother the composition engine again).
        }
        return authenticationManager;
      }
    }

  }
}
