/*
 * Defines a WPF window whose constructor only loads the layout from its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace com.belrenex.diskspectra
{
    public partial class ConfirmAction: Window
    {
        public ConfirmAction()
        {
            InitializeComponent();
        }
    }
}
