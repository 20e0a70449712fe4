// Stand-in for the Kitana host: namespaces that the project's files import but use nothing from. A namespace exists
// for a referencing assembly only through a type in it, so each gets one empty internal marker.
namespace DortaTor.Desktop.Kitana.Core.Transactions.IntermediaryReturns { internal static class NamespaceMarker { } }
namespace DortaTor.Desktop.Kitana.Plugins.DiagramGeneric.Shapes { internal static class NamespaceMarker { } }
namespace DortaTor.Desktop.Kitana.Plugins.Common { internal static class NamespaceMarker { } }
namespace DortaTor.Desktop.Kitana.Attributes { internal static class NamespaceMarker { } }
namespace DortaTor.Desktop.Kitana.Plugin.Interfaces.Engines { internal static class NamespaceMarker { } }
namespace DortaTor.Desktop.Kitana.Plugin.Interfaces.Requests { internal static class NamespaceMarker { } }
