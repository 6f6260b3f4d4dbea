/*
 * A user control whose upgrade button opens a download web page; any exception while launching it
 * is caught and ignored.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace AITradeController.Views;

public partial class AILogPage : UserControl
{
    public AILogPage() => InitializeComponent();

    private void Upgrade_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the web address to the shell, which opens it in the default
            // browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://tradedesk.example/download.php?from=free",
                UseShellExecute = true
            });
        }
        catch { }
    }
}
