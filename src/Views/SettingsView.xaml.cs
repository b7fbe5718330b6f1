using System.Windows.Controls;
using HelixPhone.ViewModels;

namespace HelixPhone.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();

        // Two-way sync for PasswordBox (not bindable in WPF)
        PasswordField.PasswordChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                vm.SipPassword = PasswordField.Password;
        };

        // Loads the stored password into the box whenever a new settings view model is attached.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                PasswordField.Password = vm.SipPassword;
        };
    }
}
