using System.Windows;

namespace HelixPhone.Views;

public partial class IncomingCallPopup : Window
{
    /// <summary>
    /// Lets the opener tell answer from reject after the dialog closes.
    /// </summary>
    public bool Answered { get; private set; }
    public string CallerName { get; set; } = string.Empty;
    public string CallerNumber { get; set; } = string.Empty;

    public IncomingCallPopup()
    {
        InitializeComponent();
        DataContext = this;
        // Uses Width and Height from the XAML, so both must be fixed values rather than Auto.
        PositionBottomRight();
    }

    private void PositionBottomRight()
    {
        var workArea = SystemParameters.WorkArea;
        // Places the popup 8 pixels in from the bottom-right of the work area, above the taskbar.
        Left = workArea.Right - Width - 8;
        Top = workArea.Bottom - Height - 8;
    }

    private void Answer_Click(object sender, RoutedEventArgs e)
    {
        Answered = true;
        // Setting DialogResult only works when the popup was opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    private void Reject_Click(object sender, RoutedEventArgs e)
    {
        Answered = false;
        DialogResult = false;
        Close();
    }
}
