// Stand-in for the customer's Garvinex assemblies: the persistence sources name these namespaces in using
// directives but call nothing in them, so each holds only this marker to exist.
namespace Garvinex.Cache.Internal {
  internal static class NamespaceMarker { }
}

namespace Garvinex.NHEntities {
  internal static class NamespaceMarker { }
}
