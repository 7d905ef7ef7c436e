/*
 * Drives the plugin's main screen: it lists cameras from the Serenity service, tests each one for
 * audio support, and sends a chosen audio source to the selected cameras through a local RTSP
 * server. Start-up is split in two: the Loaded command fills the audio source list, and the loaded
 * service's Initialized event starts the RTSP server, runs discovery, subscribes to situations and
 * restores the saved source. Capture toggles between playing and stopping, with camera clients
 * connected after playback starts and disconnected before it stops. Situation events can pick a
 * camera and raise ConnectAudioClick. IsBusy gates the capture command and drives the loading
 * message.
 */
using AudioOutputPlugin.Events;
using AudioOutputPlugin.Types;
using AudioOutputPlugin.Models;
using AudioOutputPlugin.Services.AudioClientManager;
using AudioOutputPlugin.Services.Loaded;
using AudioOutputPlugin.Services.Pdk;
using AudioOutputPlugin.Services.Rtsp.Server;
using AudioOutputPlugin.Services.Serenity;
using AudioOutputPlugin.Services.AudioService;
using AudioOutputPlugin.Services.Serenity.Models;
using AudioOutputPlugin.Services.Settings;
using NLog;
using Prism.Commands;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using VxSdkNet;

namespace AudioOutputPlugin.ViewModels
{
    class AppViewModel : BaseViewModel
    {
        /// <summary>
        /// At most this many camera compatibility tests run at once; it sizes the discovery
        /// semaphore.
        /// </summary>
        private const ushort DiscoverParallelism = 5;
        /// <summary>
        /// Name of the null source placed first in AudioSources; index 0 is the fallback selection.
        /// </summary>
        private const string NoneAudioFile = "- None -";
        /// <summary>
        /// Name of the null source kept last in AudioSources; selecting it opens the file dialog.
        /// </summary>
        private const string AddAudioFile = " - Add Audio File -";

        private static Logger Log = LogManager.GetCurrentClassLogger();

        private CameraModel _selectedCamera = null;
        private SemaphoreSlim _discoverCamsSemaphore = null;
        private bool _isBusy = false;
        private ISerenity _serenity = null;
        private IAudioService _audioSvc = null;
        private IAudioSource _selectedSource = null;
        private IRtspServer _rtspServer = null;
        private IAudioClientManager _clientMgr = null;
        private ILoaded _loaded = null;
        private ISettings _settings = null;
        private IPdk _pdk = null;
        /// <summary>
        /// Toggled by the Space or P key; while true, situation events do not select cameras.
        /// </summary>
        private bool _pauseSelectOnSituation = false;
        /// <summary>
        /// Set on the first Loaded command so the source list is built only once.
        /// </summary>
        private bool _sourcesLoaded = false;

        public event EventHandler<NotificationEventArgs> ConnectAudioClick;
        public DelegateCommand DiscoverCamerasCmd { get; }
        public DelegateCommand BlacklistCamerasCmd { get; }
        public DelegateCommand AudioCaptureCmd { get; }
        public DelegateCommand SettingsCmd { get; }
        public DelegateCommand LoadedCmd { get; }
        public DelegateCommand CloseCmd { get; }
        public DelegateCommand FullScreenCmd { get; }
        public DelegateCommand<IList> SelectedCamerasChangedCmd { get; }
        /// <summary>
        /// Set from the list's multi-selection; SelectedCamera is the single camera chosen by
        /// situation events.
        /// </summary>
        public IEnumerable<CameraModel> SelectedCameras { get; private set; }
        public ObservableCollection<CameraModel> Cameras { get; }
        public ObservableCollection<IAudioSource> AudioSources { get; }
        /// <summary>
        /// Sorted view over Cameras by Name; the binding works against this view, not the raw
        /// collection.
        /// </summary>
        public ICollectionView CamerasCollection { get; }

        public AppViewModel(
            ISerenity serenity,
            IAudioService audioSvc,
            IRtspServer rtspServer,
            IAudioClientManager clientMgr,
            ILoaded loaded,
            ISettings settings,
            IPdk pdk
        )
        {
            _serenity = serenity;
            _audioSvc = audioSvc;
            _rtspServer = rtspServer;
            _clientMgr = clientMgr;
            _loaded = loaded;
            _settings = settings;
            _pdk = pdk;

            _discoverCamsSemaphore = new SemaphoreSlim(DiscoverParallelism);

            Cameras = new ObservableCollection<CameraModel>();
            AudioSources = new ObservableCollection<IAudioSource>();

            SelectedCameras = new CameraModel[0];

            CamerasCollection = CollectionViewSource.GetDefaultView(Cameras);
            CamerasCollection.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            CamerasCollection.CurrentChanged += CamerasCollection_CurrentChanged;

            CloseCmd = new DelegateCommand(OnClose);
            SelectedCamerasChangedCmd = new DelegateCommand<IList>(OnSelectedCamerasChanged);
            FullScreenCmd = new DelegateCommand(OnFullScreen);
            // Capture is allowed only when idle, at least one camera is selected, every selected
            // camera tested Supported, and a source is chosen whose name does not start with a
            // dash, such as the None entry.
            AudioCaptureCmd = new DelegateCommand(OnAudioCapture, () =>
            {
                if(!IsBusy)
                {
                    if (SelectedCameras.Any())
                    {
                        if (SelectedCameras.All((sc) => sc.State == AudioState.Supported))
                        {
                            if (SelectedSource != null)
                            {
                                return !SelectedSource.FriendlyName.StartsWith("-");
                            }
                        }
                    }
                }

                return false;
            });
            DiscoverCamerasCmd = new DelegateCommand(OnDiscoverCameras);
            BlacklistCamerasCmd = new DelegateCommand(OnBlacklistCameras);
            SettingsCmd = new DelegateCommand(OnSettings);
            LoadedCmd = new DelegateCommand(OnLoaded);

            _loaded.Initialized += LoadedService_Loaded;

            // Space and P both flip the pause flag, so pressing either twice restores the previous
            // state.
            Utilities.I.EventAggregator.GetEvent<KeyUpEvent>().Subscribe((key) =>
            {
                if (key == Key.Space || key == Key.P)
                {
                    if (PauseSelectOnSituation)
                    {
                        PauseSelectOnSituation = false;
                    }
                    else
                    {
                        PauseSelectOnSituation = true;
                    }
                }
            });

            // The view model starts busy until the first discovery ends.
            IsBusy = true;
        }
        public bool IsBusy
        {
            get { return _isBusy; }
            // The changed-callback runs only when the value really changes, refreshing the capture
            // command and showing or clearing the loading message.
            set { SetProperty(ref _isBusy, value, RaiseCanExecuteChanged, nameof(IsBusy)); }
        }
        public CameraModel SelectedCamera
        {
            get { return _selectedCamera; }
            set { SetProperty(ref _selectedCamera, value, nameof(SelectedCamera)); }
        }
        public bool SelectOnSituation
        {
            // Read from settings each time; listeners learn of changes only through the explicit
            // RaisePropertyChanged calls after loading.
            get { return _settings?.GetSelectOnSituation() ?? false; }
        }
        public bool PauseSelectOnSituation
        {
            get { return _pauseSelectOnSituation; }
            set { SetProperty(ref _pauseSelectOnSituation, value, nameof(PauseSelectOnSituation)); }
        }

        public IAudioSource SelectedSource
        {
            get
            {
                return _selectedSource;
            }
            set
            {
                // SetProperty returns false for the same value, so reselecting the current source
                // does nothing.
                if (SetProperty(ref _selectedSource, value, nameof(SelectedSource)))
                {
                    if (value.FriendlyName == AddAudioFile)
                    {
                        // The dialog is queued on the UI thread; AppendAudioFile later replaces
                        // this selection with the new file or resets it to index 0.
                        Utilities.I.RunOnUi(AppendAudioFile);
                    }

                    if (_settings != null)
                    {
                        // Every change is saved by name, including the None and Add entries, so
                        // the next load can restore it.
                        _settings.SetSelectedAudioSourceName(_selectedSource.FriendlyName);
                    }

                    RaiseCanExecuteChanged();
                }
            }
        }

        private void CamerasCollection_CurrentChanged(object sender, EventArgs e)
        {
            RaiseCanExecuteChanged();
        }
        private async void LoadedService_Loaded(object sender, EventArgs e)
        {
            // The RTSP server is started before anything else so its endpoint is ready for later
            // captures.
            await _rtspServer.Start();

            Utilities.I.RunOnUi(() =>
            {
                // Discovery is async void and is not awaited, so subscription and source restoring
                // run while cameras are still loading.
                OnDiscoverCameras();
                RaisePropertyChanged("SelectOnSituation");
                OnSubscribeEvents();

                if (_settings != null)
                {
                    if (!string.IsNullOrEmpty(_settings.GetSelectedAudioSourceName()))
                    {
                        try
                        {
                            // First throws when no source has the saved name, which the catch
                            // turns into a trace; the selection then stays unchanged.
                            SelectedSource = AudioSources.First((x) => x.FriendlyName == _settings.GetSelectedAudioSourceName());
                        }
                        catch
                        {
                            Trace.WriteLine("Saved AudioSource no longer exists");
                        }
                    }
                }
            });
        }
        private void RaiseCanExecuteChanged()
        {
            AudioCaptureCmd.RaiseCanExecuteChanged();
            // Passing null clears the status message once work is done.
            Utilities.I.DisplayMsg(IsBusy ? "Loading..." : null);
        }

        private async Task OnUnloaded()
        {
            Log.Debug("Unloading software");

            // Camera clients and playback are stopped before the RTSP server they stream from.
            await DisconnectAndStop();
            await _rtspServer.Stop();

            // Detaching stops a later Initialized event from starting the server again.
            _loaded.Initialized -= LoadedService_Loaded;

            Log.Debug("Unloaded software");
        }
        /// <summary>
        /// The first call hooks application exit and builds the source list as the None entry,
        /// then the microphones, then the Add entry last. Later calls only reload situations and
        /// subscribe again.
        /// </summary>
        private async void OnLoaded()
        {
            // Later calls only reload situations and subscribe again; the source list is never
            // rebuilt.
            if (_sourcesLoaded)
            {
                await _settings.UpdateSituations();

                RaisePropertyChanged("SelectOnSituation");
                OnSubscribeEvents();
            }
            else
            {
                _sourcesLoaded = true;
                Application.Current.Exit += delegate (object _, ExitEventArgs __)
                {
                    // The unload runs on the thread pool and the exit thread blocks on it, so its
                    // awaits do not need the UI thread to finish.
                    Task.Run(() => OnUnloaded()).Wait();
                };

                AudioSources.Add(await _audioSvc.NullSource(NoneAudioFile));

                var sources = _audioSvc.Microphones;
                foreach (var s in sources)
                {
                    AudioSources.Add(s);
                }

                AudioSources.Add(await _audioSvc.NullSource(AddAudioFile));

                // Index 0 is the None entry, which keeps the capture command disabled until a real
                // source is picked.
                SelectedSource = AudioSources[0];
            }
        }
        private async void OnAudioCapture()
        {
            // The same command starts and stops capture, depending on whether audio is playing.
            if (_audioSvc.IsPlaying)
            {
                await DisconnectAndStop();
            }
            else
            {
                if (SelectedSource == null)
                {
                    return;
                }

                // Playback starts before any camera is connected, so each camera receives an
                // already running stream from the server endpoint.
                await _audioSvc.Play(SelectedSource);
                var source = new ConnectionInfo(_rtspServer.EndPoint);
                // States are checked again here, since a camera can change state after the command
                // was enabled.
                var cameras = SelectedCameras.Where(cm => cm.State == AudioState.Supported).ToList();

                Trace.WriteLine("OnAudioCapture");
                foreach (var cam in cameras)
                {
                    // Each camera is reached on port 80 with the shared credentials from the
                    // settings model; connections are made one after another.
                    var target = new ConnectionInfo(new IPEndPoint(IPAddress.Parse(cam.Ip), 80), new NetworkCredential(Utilities.I.SettingsModel.CamUsername, Utilities.I.SettingsModel.CamPassword));

                    await _clientMgr.Connect(source, target);
                }
            }

            // Refreshes the command and the loading message after either branch.
            RaiseCanExecuteChanged();
        }
        private async Task DisconnectAndStop()
        {
            // Does nothing when idle, so it is harmless to call again during close and exit.
            if (_audioSvc.IsPlaying)
            {
                // Clients are disconnected before the audio stops.
                await _clientMgr.DisconnectAll();
                await _audioSvc.Stop();
            }
        }
        private void OnSettings()
        {
            // Shows the settings view in the AppView region using the injected region manager.
            RegionManager.RequestNavigate("AppView", "SettingsView");
        }

        private async void AppendAudioFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Audio Files|*.wav;*.mp3";
            dlg.Title = "Select an Audio File";
            dlg.Multiselect = false;
            var result = dlg.ShowDialog();

            // A cancelled dialog or missing file resets the selection to the None entry instead of
            // leaving Add selected.
            if (result == true && File.Exists(dlg.FileName))
            {
                IsBusy = true;
                try
                {
                    var file = new Services.AudioService.Audio.Types.FileItem(dlg.FileName, "");
                    var audioSource = await _audioSvc.AudioFile(file);

                    // Inserting at Count - 1 keeps the Add entry last; for [None, Mic, Add] the
                    // file lands at index 2, giving [None, Mic, File, Add].
                    AudioSources.Insert(AudioSources.Count - 1, audioSource);
                    SelectedSource = audioSource;
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to load audio file, reason: " + ex.Message);
                    SelectedSource = AudioSources[0];
                }
                IsBusy = false;
            }
            else
            {
                SelectedSource = AudioSources[0];
            }
        }

        private async void OnDiscoverCameras()
        {
            IsBusy = true;
            try
            {
                // Clearing first lets repeated discovery runs replace the list instead of
                // appending duplicates.
                Cameras.Clear();

                var sercams = await _serenity.GetCameras();
                foreach (var cam in sercams)
                {
                    Cameras.Add(new CameraModel(cam));
                }

                // A failure here, including one from any compatibility test, is caught below;
                // cameras not yet tested keep their starting state.
                await UpdateCameraStatus();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to discover cameras, reason: " + ex.Message);
            }
            // Reached after success or a logged failure, so busy is always cleared here.
            IsBusy = false;
        }

        private async void OnSubscribeEvents()
        {
            if (_serenity == null || _settings == null)
            {
                return;
            }

            var cameraSituations = _settings.GetSubscriptionSituations();
            // With nothing configured the method leaves IsBusy untouched.
            if (cameraSituations == null || cameraSituations.Count == 0)
            {
                return;
            }

            IsBusy = true;
            try
            {
                // OnVxSystemEvent is the callback for every subscribed situation.
                await _serenity.SubscribeSituationsAsync(cameraSituations, OnVxSystemEvent);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to subscribe to events, reason: " + ex.Message);
            }
            IsBusy = false;
        }

        private async void OnBlacklistCameras()
        {
            // Busy is set even when no camera is selected, and cleared at the end either way.
            IsBusy = true;
            // The selection is copied first, since cameras are removed from the list while it is
            // walked.
            var selectedCameras = SelectedCameras.ToArray();
            if (selectedCameras.Length != 0)
            {
                try
                {
                    var settings = await _settings.GetSettings();

                    foreach (var sc in selectedCameras)
                    {
                        settings.BlacklistCameras.Add(new BlacklistCameraModel(sc));
                        Cameras.Remove(sc);
                    }

                    // Settings are saved once, after every selected camera has been added to the
                    // blacklist.
                    await _settings.SaveSettings(settings);
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to blacklist cameras, reason: " + ex.Message);
                }
            }
            IsBusy = false;
        }
        private async void OnClose()
        {
            // Clients, playback and the server are stopped before shutdown is requested.
            await OnUnloaded();
            _pdk.RequestShutdown();

            Trace.WriteLine("OnClose complete");
        }
        private void OnFullScreen()
        {
            _pdk.RequestFullScreen();
        }
        private void OnSelectedCamerasChanged(IList selectedCameras)
        {
            // The old selection is dropped first, so a null list leaves no cameras selected.
            SelectedCameras = new CameraModel[0];

            if (selectedCameras == null)
            {
                return;
            }

            Trace.WriteLine("OnSelectedCamerasChanged " + selectedCameras.Count.ToString());
            // Cast is lazy, so SelectedCameras reads the passed list each time it is enumerated.
            SelectedCameras = selectedCameras.Cast<CameraModel>();
            RaiseCanExecuteChanged();
        }
        private async Task UpdateCameraStatus()
        {
            List<Task> camTestTasks = new List<Task>();
            foreach (var camera in Cameras)
            {
                // Each task captures its own camera for the closure.
                var taskCamera = camera;
                Task t = Task.Run(async () =>
                {
                    // Tasks start at once but wait here, so only DiscoverParallelism tests talk to
                    // cameras at the same time.
                    await _discoverCamsSemaphore.WaitAsync();
                    try
                    {
                        var target = new ConnectionInfo(new IPEndPoint(IPAddress.Parse(taskCamera.Ip), 80), new NetworkCredential(Utilities.I.SettingsModel.CamUsername, Utilities.I.SettingsModel.CamPassword));
                        var result = await _clientMgr.TestCompatibility(target);

                        // Any result other than Ok, Unauthorized or Unsupported leaves the camera
                        // Unknown.
                        AudioState state = AudioState.Unknown;
                        switch (result)
                        {
                            case ConnectResult.Ok:
                                state = AudioState.Supported;
                                break;
                            case ConnectResult.Unauthorized:
                                state = AudioState.Unauthorized;
                                break;
                            case ConnectResult.Unsupported:
                                state = AudioState.Unsupported;
                                break;
                            default:
                                break;
                        }

                        // The state is set on the UI thread because the camera model is shown in
                        // the view while this runs on the thread pool.
                        Utilities.I.RunOnUi(() =>
                        {
                            taskCamera.State = state;
                        });
                    }
                    finally
                    {
                        // A failed test still frees its slot.
                        _discoverCamsSemaphore.Release();
                    }
                });

                camTestTasks.Add(t);
            }
            // Waits for every test; a faulted test makes this await throw to the caller.
            await Task.WhenAll(camTestTasks);
        }

        public void OnVxSystemEvent(Event systemEvent)
        {
            Trace.WriteLine("OnVxSystemEvent: " + systemEvent.SituationType);

            // While audio is playing, incoming situations never change the selection.
            if (_audioSvc.IsPlaying)
            {
                Trace.WriteLine("ignoring OnVxSystemEvent.  Audio is busy.");
                return;
            }
            // Only events whose AckState is Normal or Auto can select a camera.
            if (systemEvent.AckState != Event.AckStates.Normal && systemEvent.AckState != Event.AckStates.Auto)
            {
                Trace.WriteLine("ignoring OnVxSystemEvent for AckState");
                return;
            }
            if (_settings.GetSelectOnSituation() && !PauseSelectOnSituation)
            {
                string dataSourceId = String.Empty;
                if (systemEvent.Properties != null)
                {
                    // Exists is checked before Find, so Find always returns a real entry here.
                    if (systemEvent.Properties.Exists(x => x.Key == "data_source_id"))
                    {
                        var source = systemEvent.Properties.Find(x => x.Key == "data_source_id");
                        dataSourceId = source.Value;
                    }
                }

                if (!string.IsNullOrWhiteSpace(dataSourceId))
                {
                    Trace.WriteLine("OnVxSystemEvent dataSourceId: " + dataSourceId);
                    var cameraSituations = _settings.GetCameraSituations();
                    // Matching is by substring: the first configured camera whose id appears
                    // inside dataSourceId wins, so list order decides between ids contained in one
                    // another; SourceDeviceId is tried only when nothing matched.
                    var cameraSituation = cameraSituations.FirstOrDefault((x) => dataSourceId.Contains(x.CameraId));
                    if (cameraSituation == null && !string.IsNullOrWhiteSpace(systemEvent.SourceDeviceId))
                    {
                        cameraSituation = cameraSituations.FirstOrDefault((x) => systemEvent.SourceDeviceId.Contains(x.CameraId));
                    }
                    // The event's situation type must be one of those configured for that camera.
                    if (cameraSituation != null && cameraSituation.Situations.Exists(x => x == systemEvent.SituationType))
                    {
                        // The camera must also still be in the discovered list, so blacklisted
                        // cameras are not selected.
                        var camera = Cameras.FirstOrDefault((x) => x.Id == cameraSituation.CameraId);
                        if (camera != null)
                        {
                            Trace.WriteLine("OnVxSystemEvent selecting " + camera.Name);
                            Utilities.I.RunOnUi(() =>
                            {
                                SelectedCamera = camera;
                                ConnectAudioClick?.Invoke(this, new NotificationEventArgs(""));

                                // A monitor number of zero or less means the camera is only
                                // selected, not shown on a monitor.
                                if (Properties.Settings.Default.DisplayMonitor > 0)
                                {
                                    _serenity.DisplayCameraOnMonitor(SelectedCamera.Id, Properties.Settings.Default.DisplayMonitor, Properties.Settings.Default.DisplayCell);
                                }

                            });
                        }
                    }
                }
            }
            else
            {
                Trace.WriteLine("ignoring OnVxSystemEvent: Paused or SelectOnSituation not set");
            }
        }
    }
}
