/*
 * Loads the XAML layout, then sets the passed view model as the DataContext that its bindings
 * resolve against.
 */
using AudioOutputPlugin.ViewModels;
using System.Windows.Controls;

namespace AudioOutputPlugin.Views
{
    internal partial class MainView : UserControl
    {
        public MainView(MainViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
