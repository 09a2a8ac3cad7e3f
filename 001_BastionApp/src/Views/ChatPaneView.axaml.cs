/*
 * Avalonia user control whose constructor loads its layout from the paired AXAML markup.
 */
using Avalonia.Controls;

namespace Bastion.App.Views;

public partial class ChatPaneView : UserControl
{
    public ChatPaneView()
    {
        InitializeComponent();
    }
}
