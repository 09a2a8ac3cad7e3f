namespace Bastion.App.Services;

/// <summary>
/// Levels of the App log: the store's levels in the store's order, plus Audit for user and
/// automation actions. The store (Bastion.Core.Diagnostics) has no Audit level, so audit entries
/// are kept there as Info and only the App log knows them as Audit.
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Fatal,
    Spice,
    Audit
}
