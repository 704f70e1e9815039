/*
 * An exception with a message and a detail list, empty when none is given.
 */
namespace Selrelia.Core.Engine;

public class SelectionException : Exception
{
    public List<string> Details { get; }
    public SelectionException(string msg, List<string>? details = null) : base(msg)
        => Details = details ?? new();
}
