using System.Windows.Controls;

namespace HelixPhone.Views;

public partial class CallHistoryView : UserControl
{
    /// <summary>
    /// Layout and bindings come from the XAML; the data context is set by the parent.
    /// </summary>
    public CallHistoryView()
    {
        InitializeComponent();
    }
}
