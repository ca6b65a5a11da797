// Stand-in: namespaces that the product names only by `using` (FlexCel, Esent); no member is called.
namespace FlexCel.Core { internal static class NamespaceMarker { } }
namespace FlexCel.Pdf { internal static class NamespaceMarker { } }
namespace Esent.Collections.Generic { internal static class NamespaceMarker { } }
