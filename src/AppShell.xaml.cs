/*
 * Root shell handed to the main window; it only loads its XAML layout.
 */
namespace Until;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
