namespace Bastion.PluginSDK;

/// <summary>
/// Defines a custom UI tab or inspector dockable panel added to the main
/// Bastion workspace layout.
/// </summary>
public interface IUIPluginPanel
{
    /// <summary>Unique panel tab identifier.</summary>
    string PanelId { get; }

    /// <summary>Tab display title shown at the top of the panel bar.</summary>
    string Title { get; }

    /// <summary>Font-awesome icon character string (e.g. "\uf110").</summary>
    string Icon { get; }

    /// <summary>
    /// Default fixed height requested by the plugin panel (e.g. 280 for bottom dock).
    /// </summary>
    double PreferredHeight { get; }

    /// <summary>
    /// Factory function returning the WPF user control instance to be hosted within the tab content.
    /// </summary>
    object CreatePanelControl();
}
