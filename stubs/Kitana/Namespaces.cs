// Stand-in for the Kitana host: namespaces that the project's files import but use nothing from. A namespace exists
// for a referencing assembly only through a type in it, so each gets one empty (internal) marker class.
namespace DortaTor.Desktop.Kitana.Core.Transactions.IntermediaryReturns { class Marker; }
namespace DortaTor.Desktop.Kitana.Plugins.DiagramGeneric.Shapes { class Marker; }
namespace DortaTor.Desktop.Kitana.Plugins.Common { class Marker; }
namespace DortaTor.Desktop.Kitana.Attributes { class Marker; }
namespace DortaTor.Desktop.Kitana.Plugin.Interfaces.Engines { class Marker; }
namespace DortaTor.Desktop.Kitana.Plugin.Interfaces.Requests { class Marker; }
