/*
 * Code-behind for the tutorial page: the constructor only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace AITradeController.Views
{
    /// <summary>
    /// 教程页。
    /// </summary>
    public partial class TutorialPage : UserControl
    {
        public TutorialPage()
        {
            InitializeComponent();
        }
    }
}
