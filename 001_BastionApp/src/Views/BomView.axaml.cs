/*
 * Avalonia user control whose content is defined entirely in markup.
 */
using Avalonia.Controls;

namespace Bastion.App.Views;

public partial class BomView : UserControl
{
    /// <summary>
    /// Builds the controls declared in the paired markup; skipping it leaves the view empty.
    /// </summary>
    public BomView() => InitializeComponent();
}
