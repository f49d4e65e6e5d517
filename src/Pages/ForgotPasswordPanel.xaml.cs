using Microsoft.UI.Xaml.Controls;

namespace MELLEBEX.Pages;

public sealed partial class ForgotPasswordPanel : UserControl
{
}
