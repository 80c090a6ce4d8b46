using System.Collections.ObjectModel;

namespace Braverio.PosHost.Host;

// A list handed out read-only: callers of Printing.List get the sorted printers and cannot change
// them.
public sealed class ReadOnlyView<T>(IList<T> items) : ReadOnlyCollection<T>(items);
