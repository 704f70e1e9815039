namespace Selrelia.Client;

/// <summary>Loads and saves the activation record.</summary>
public interface IActivationStore
{
    /// <summary>
    /// May return null, so callers must handle the case of having no activation record.
    /// </summary>
    ActivationData? Load();
    /// <summary>
    /// The parameter is not nullable, so nullable-aware callers get a warning when passing null.
    /// </summary>
    void Save(ActivationData d);
}

/// <summary>
/// Whether the app runs as sold, as a demo, or not at all.
/// </summary>
public enum ActMode
{
    /// <summary>Nothing verified.</summary>
    None,
    /// <summary>The free trial.</summary>
    Trial,
    /// <summary>An activated copy.</summary>
    Active,
    /// <summary>The server has to confirm the activation.</summary>
    NeedsServer,
    /// <summary>Use is refused.</summary>
    Denied,
}
