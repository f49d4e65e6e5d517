using Microsoft.UI.Xaml.Controls;

namespace MELLEBEX.Pages;

public sealed partial class DebugPage : Page
{
}
