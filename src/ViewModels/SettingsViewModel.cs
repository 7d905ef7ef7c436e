/*
 * Edits the plugin settings. On load it fetches a SettingsModel from ISettings and copies its
 * blacklisted cameras, drivers, available cameras and situations, and camera-situation entries
 * into bindable collections that the user edits. Save copies those collections back into the
 * model, stores it, publishes a settings-updated event, restarts the RTSP server and navigates
 * back to the app view. IsBusy disables the commands and drives the shared banner message while
 * loading or saving.
 */
using AudioOutputPlugin.Models;
using AudioOutputPlugin.Services.Rtsp.Server;
using AudioOutputPlugin.Services.Settings;
using AudioOutputPlugin.Types;
using NLog;
using Pelco.Sys.Aeos.Integration.Interface.Sdk.View;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Data;

namespace AudioOutputPlugin.ViewModels
{
    internal class SettingsViewModel : BaseViewModel
    {
        #region Private fields
        private static Logger Log = LogManager.GetCurrentClassLogger();
        private IRtspServer _rtspServer;
        private ISettings _settings;
        private string _localIp;
        private string _localRtspServer;
        private bool _isBusy;
        private bool _selectCameraOnSituation;
        private bool _showSituations;
        private CameraModel _selectedCamera;
        private string _selectedSituation;
        private string _situationButtonContent = "Situations";
        private CameraSituationModel _selectedCameraSituation;
        #endregion

        #region Public properties
        public DelegateCommand LoadedCmd { get; }
        public DelegateCommand SaveCmd { get; }
        public DelegateCommand CancelCmd { get; }
        public DelegateCommand SituationsBtnCmd { get; }
        public DelegateCommand AddSituationCmd { get; }
        public DelegateCommand RemoveSituationCmd { get; }
        public DelegateCommand<BlacklistCameraModel> RemoveItemCmd { get; }
        public SettingsModel Model { get; private set; }
        public List<string> Ips { get; }
        public ObservableCollection<DriverModel> Drivers { get; }
        public ObservableCollection<BlacklistCameraModel> BlackListCameras { get; }
        public ICollectionView BlackListItemsCollection { get; }
        public ObservableCollection<CameraSituationModel> CameraSituationList { get; set; }
        public ICollectionView CameraSituationCollection { get; set; }
        public ObservableCollection<CameraModel> AvailableCameras { get; set; }
        public ObservableCollection<string> AvailableSituations { get; set; }

        public bool IsBusy
        {
            get => _isBusy;
            // Each change re-queries the commands' CanExecute and republishes the banner, which
            // shows "Loading..." while busy and is cleared otherwise; the other setters that pass
            // RaiseCanExecuteChanged do the same.
            set => SetProperty(ref _isBusy, value, RaiseCanExecuteChanged);
        }

        public bool SelectCameraOnSituation
        {
            get => _selectCameraOnSituation;
            set => SetProperty(ref _selectCameraOnSituation, value, RaiseCanExecuteChanged);
        }

        public bool ShowSituations
        {
            get => _showSituations;
            set => SetProperty(ref _showSituations, value, RaiseCanExecuteChanged);
        }

        public string SituationButtonContent
        {
            get => _situationButtonContent;
            set => SetProperty(ref _situationButtonContent, value, RaiseCanExecuteChanged);
        }

        public string LocalIp
        {
            get => _localIp;
            set => SetProperty(ref _localIp, value);
        }

        public string LocalRtspServer
        {
            get => _localRtspServer;
            set => SetProperty(ref _localRtspServer, value);
        }

        public CameraModel SelectedCamera
        {
            get => _selectedCamera;
            set => SetProperty(ref _selectedCamera, value);
        }

        public string SelectedSituation
        {
            get => _selectedSituation;
            set => SetProperty(ref _selectedSituation, value);
        }

        public CameraSituationModel SelectedCameraSituation
        {
            get => _selectedCameraSituation;
            set => SetProperty(ref _selectedCameraSituation, value);
        }
        #endregion

        #region Public functions
        public SettingsViewModel(IRtspServer rtspServer, ISettings settings)
        {
            _rtspServer = rtspServer;
            _settings = settings;
            BlackListCameras = new ObservableCollection<BlacklistCameraModel>();
            AvailableCameras = new ObservableCollection<CameraModel>();
            AvailableSituations = new ObservableCollection<string>();
            Drivers = new ObservableCollection<DriverModel>();
            CameraSituationList = new ObservableCollection<CameraSituationModel>();
            Ips = new List<string>();
            LoadedCmd = new DelegateCommand(OnLoaded);
            // Save, Cancel and the situation commands are disabled while IsBusy is true;
            // RemoveItemCmd has no such condition.
            SaveCmd = new DelegateCommand(OnSave, () => !IsBusy);
            CancelCmd = new DelegateCommand(OnCancel, () => !IsBusy);
            SituationsBtnCmd = new DelegateCommand(OnSituations, () => !IsBusy);
            AddSituationCmd = new DelegateCommand(OnAddSituation, () => !IsBusy);
            RemoveSituationCmd = new DelegateCommand(OnRemoveSituation, () => !IsBusy);
            RemoveItemCmd = new DelegateCommand<BlacklistCameraModel>(OnRemoveItem);
            // Default views over the collections sort entries by their Name property without
            // changing the order of the underlying collection.
            BlackListItemsCollection = CollectionViewSource.GetDefaultView(BlackListCameras);
            BlackListItemsCollection.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            CameraSituationCollection = CollectionViewSource.GetDefaultView(CameraSituationList);
            CameraSituationCollection.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            
            var ips = Utilities.I.GetIps();
            Ips.AddRange(ips.Select(ip =>
            {
                var parts = ip.ToString().Split('.');
                return parts[0] + "." + parts[1] + "." + parts[2];
            }));

            // Shows the address the RTSP server currently uses; it is read again after a save
            // restarts the server.
            LocalIp = _rtspServer.EndPoint.Host;
            LocalRtspServer = _rtspServer.EndPoint.ToString();
        }
        #endregion

        #region Private functions
        private async Task Init()
        {
            // Set before the await so the commands stay disabled until every collection is
            // refilled.
            IsBusy = true;
            BlackListCameras.Clear();
            Drivers.Clear();
            // GetSettings supplies a new model, and the view edits the collections below, filled
            // from it, until Save writes them back.
            Model = await _settings.GetSettings();
            
            BlackListCameras.Clear();
            foreach(var item in Model.BlacklistCameras)
            {
                BlackListCameras.Add(item);
            }

            AvailableCameras.Clear();
            foreach (var item in Model.GetAvailableCameras())
            {
                AvailableCameras.Add(item);
            }

            AvailableSituations.Clear();
            foreach (var item in Model.GetAvailableSituations())
            {
                AvailableSituations.Add(item);
            }

            Drivers.Clear();
            foreach (var item in Model.Drivers)
            {
                Drivers.Add(item);
            }
            CameraSituationList.Clear();
            foreach (var situationsItem in Model.CameraSituationList)
            {
                // Keeps only the first entry for each CameraId, so duplicate entries from storage
                // collapse into one row.
                if (!CameraSituationList.ToList().Exists(x => x.CameraId == situationsItem.CameraId))
                {
                    CameraSituationList.Add(situationsItem);
                }
            }
            CameraSituationCollection.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            SelectCameraOnSituation = Model.SelectCameraOnSituation;
            // Model was replaced above, so a change is raised to refresh the bindings that read
            // its members.
            RaisePropertyChanged(nameof(Model));
            IsBusy = false;
        }

        private async void OnLoaded()
        {
            await Init();
        }

        private void RaiseCanExecuteChanged()
        {
            SaveCmd.RaiseCanExecuteChanged();
            CancelCmd.RaiseCanExecuteChanged();
            SituationsBtnCmd.RaiseCanExecuteChanged();
            AddSituationCmd.RaiseCanExecuteChanged();
            RemoveSituationCmd.RaiseCanExecuteChanged();
            Utilities.I.DisplayMsg(IsBusy ? "Loading..." : null);
        }

        private async void OnSave()
        {
            IsBusy = true;
            // The model's lists are rebuilt from the edited collections, so additions and removals
            // made in the view are carried over.
            Model.BlacklistCameras.Clear();
            Model.Drivers.Clear();
            foreach (var item in BlackListCameras)
            {
                Model.BlacklistCameras.Add(item);
            }
            foreach (var item in Drivers)
            {
                Model.Drivers.Add(item);
            }
            Model.CameraSituationList.Clear();
            foreach (var situationItem in CameraSituationList)
            {
                // Applies the same one-entry-per-CameraId rule as Init when writing back.
                if (!Model.CameraSituationList.Exists(x => x.CameraId == situationItem.CameraId))
                {
                    Model.CameraSituationList.Add(situationItem);
                }
            }
            Model.SetAvailableCameras(AvailableCameras.ToList());
            Model.SetAvailableSituations(AvailableSituations.ToList());
            Model.SelectCameraOnSituation = SelectCameraOnSituation;
            try
            {
                await _settings.SaveSettings(Model);
                // Other listeners learn of the change through the settings-updated event; the
                // payload is an empty string.
                Utilities.I.SettingsUpdatedMsg(string.Empty);

                // The restart follows only a successful save, and the endpoint text is read again
                // afterwards because it may have changed.
                await _rtspServer.Stop();
                await _rtspServer.Start();
                LocalIp = _rtspServer.EndPoint.Host;
                LocalRtspServer = _rtspServer.EndPoint.ToString();
                // Navigation back to the app view happens only after the save and the restart
                // succeed.
                RegionManager.RequestNavigate("AppView", "AppView");
            }
            catch (Exception ex)
            {
                // On any failure only the message is logged and the view stays open; if
                // SaveSettings throws, the server is not restarted.
                Log.Error("Failed to save settings, reason: " + ex.Message);
            }
            // Reached on both paths, so the commands are enabled again even after a failure.
            IsBusy = false;
        }

        private void OnCancel()
        {
            // Leaves without writing anything back; the next load refetches the model in Init, so
            // unsaved edits are dropped.
            RegionManager.RequestNavigate("AppView", "AppView");
        }

        private void OnSituations()
        {
            // Toggles the situations display and switches the button caption between "Situations"
            // and "Back".
            if (ShowSituations)
            {
                ShowSituations = false;
                SituationButtonContent = "Situations";
            }
            else
            {
                ShowSituations = true;
                SituationButtonContent = "Back";
            }
        }

        private void OnAddSituation()
        {
            // Does nothing unless both a camera and a non-empty situation are chosen.
            if (SelectedCamera != null && !string.IsNullOrEmpty(SelectedSituation))
            {
                CameraSituationModel cameraSituation = null;
                try
                {
                    // First throws when no entry exists for the camera; the empty catch leaves
                    // cameraSituation null so a new entry is created.
                    cameraSituation = CameraSituationList.First(x => x.CameraId == SelectedCamera.Id);
                }
                catch
                {
                }
                // A camera without an entry gets a new one that holds just the chosen situation;
                // e.g. a camera with no row plus situation "S1" gives a new row with ["S1"].
                if (cameraSituation == null)
                {
                    var newSituations = new List<string>();
                    newSituations.Add(SelectedSituation);
                    cameraSituation = new CameraSituationModel(SelectedCamera.Name, SelectedCamera.Id, newSituations);
                    CameraSituationList.Add(cameraSituation);
                    cameraSituation.SelectedSituation = SelectedSituation;
                    CameraSituationCollection.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                }
                else if(!cameraSituation.Situations.Contains(SelectedSituation))
                {
                    // Adds the situation only when the camera's entry lacks it, so adding the same
                    // pair again changes nothing.
                    cameraSituation.Situations.Add(SelectedSituation);
                    cameraSituation.SelectedSituation = SelectedSituation;

                    // Removing and re-adding the same entry raises collection change
                    // notifications, so the view shows the edited situations.
                    CameraSituationList.Remove(cameraSituation);
                    CameraSituationList.Add(cameraSituation);
                    CameraSituationCollection.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                }
            }
        }

        private void OnRemoveSituation()
        {
            // Removes the selected entry; with nothing selected, Remove gets null, finds no match
            // and changes nothing.
            CameraSituationList.Remove(SelectedCameraSituation);
            CameraSituationCollection.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
        }

        private void OnRemoveItem(BlacklistCameraModel blacklistCamera)
        {
            // Only the view collection changes here; Save rewrites the model's blacklist from it,
            // and Cancel leaves the stored settings as they were.
            BlackListCameras.Remove(blacklistCamera);
        }
        #endregion
    }
}
