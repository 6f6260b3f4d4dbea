/*
 * Code-behind for a placeholder page: the constructor only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace AITradeController.Views
{
    /// <summary>
    /// 老师功能占位页。
    /// </summary>
    public partial class TeacherPage : UserControl
    {
        public TeacherPage()
        {
            InitializeComponent();
        }
    }
}
