/*
 * Handles the filter page; its one handler switches the session preset to custom.
 */
using System.Windows;
using System.Windows.Controls;
using AITradeController.Models;
using AITradeController.ViewModels;

namespace AITradeController.Views.ConfigPages
{
    public partial class FilterPage : UserControl
    {
        public FilterPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any toggle sets Preset to SESSION_CUSTOM, even if the new state matches a preset. It
        /// does nothing without a MainViewModel or a Session.
        /// </summary>
        private void SessionControl_Changed(object sender, RoutedEventArgs e)
        {
            // Changing session to Custom when user manually toggles checkboxes
            if (DataContext is MainViewModel vm)
            {
                if (vm.Config?.Session != null)
                    vm.Config.Session.Preset = "SESSION_CUSTOM";
            }
        }
    }
}
