/*
 * Code-behind for the main list view. It binds the shared AppViewModel and hands the camera list's
 * selection, the view's Loaded event and key releases to the view model's commands and to
 * Utilities.I. It also answers the view model's ConnectAudioClick by resetting the list selection
 * before capture starts.
 */
using AudioOutputPlugin.Types;
using AudioOutputPlugin.ViewModels;
using System.Windows.Controls;

namespace AudioOutputPlugin.Views
{
    internal partial class AppView : UserControl
    {
        public AppView(AppViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            cameraList.SelectionChanged += (s, e) => viewModel.SelectedCamerasChangedCmd.Execute(cameraList.SelectedItems);
            Loaded += (s, e) => viewModel.LoadedCmd.Execute(null);
            KeyUp += (s, e) => Utilities.I.KeyUpMsg(e.Key);
            // A situation picked a camera: select it alone, then start talking to it.
            viewModel.ConnectAudioClick += (s, e) =>
            {
                cameraList.SelectedItems.Clear();
                cameraList.SelectedItems.Add(viewModel.SelectedCamera);
                if (viewModel.AudioCaptureCmd.CanExecute(null))
                {
                    viewModel.AudioCaptureCmd.Execute(null);
                }
            };
        }
    }
}
