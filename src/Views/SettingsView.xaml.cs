/*
 * Loads the XAML layout, binds it to the passed view model, and runs that model's LoadedCmd with
 * no parameter each time the control raises Loaded.
 */
using AudioOutputPlugin.ViewModels;
using System.Windows.Controls;

namespace AudioOutputPlugin.Views
{
    internal partial class SettingsView : UserControl
    {
        public SettingsView(SettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Loaded += (s, e) => viewModel.LoadedCmd.Execute(null);
        }
    }
}
