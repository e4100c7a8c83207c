/*
 * Code-behind for a XAML user control; the constructor only loads its markup.
 */
using Microsoft.UI.Xaml.Controls;

namespace FileSyncClient;

public sealed partial class AndroidIcon : UserControl
{
    public AndroidIcon()
    {
        InitializeComponent();
    }
}
