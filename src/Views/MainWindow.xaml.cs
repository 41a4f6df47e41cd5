/*
 * Creates the window and binds it to a new MainWindowViewModel.
 */
using System.Windows;

namespace BrisaRix
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = new MainWindowViewModel();
        }
    }
}
