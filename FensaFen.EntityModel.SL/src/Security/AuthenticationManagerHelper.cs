/*
 * Finds and caches, per composition context name, the authentication manager supplied by an
 * exported IAuthenticationProvider, then asks that manager to link authentication for an
 * EntityManager.
 */
using System.Collections.Generic;
using FensaFen.Core.Composition;
using FensaFen.Core;

namespace FensaFen.EntityModel.Security {
  internal class AuthenticationManagerHelper {

    private static Dictionary<string, IAuthenticationManager> _amMap = new Dictionary<string,IAuthenticationManager>();
    /// <summary>
    /// Per-thread flag: while it is set, a nested TryAuthenticationManager call on the same thread
    /// returns false rather than probing again.
    /// </summary>
    [System.ThreadStatic]
    private static bool _probing;
    private static object _lock = new object();
    
    public static bool TryAuthenticationManager(EntityManager em) {
      if (_probing) return false;
      using (new BooleanUsingBlock(b => _probing = b, true)) {
        var am = GetAuthenticationManager(em.CompositionContext);
        return (am != null) && am.LinkAuthentication(em);
      }
    }

    private static IAuthenticationManager GetAuthenticationManager(CompositionContext context) {
      lock (_lock) {
        IAuthenticationManager am = null;
        // A cached null is returned too, so a context with no provider is looked up in the
        // composition host only once.
        if (_amMap.ContainsKey(context.Name)) {
          _amMap.TryGetValue(context.Name, out am);
          return am;
        }
        var aProvider = CompositionHost.Instance.GetExportedInstance<IAuthenticationProvider>(context);
        if (aProvider != null) {
          am = aProvider.GetAuthenticationManager();
          _amMap.Add(context.Name, am);
        } else {
          _amMap.Add(context.Name, null);
        }
        return am;
      }
    }
  }
}
