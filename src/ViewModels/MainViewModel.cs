/*
 * Shows a banner text that other code publishes through BannerMessageEvent; a value that fails
 * IsValid is stored as null.
 */
using AudioOutputPlugin.Events;
using AudioOutputPlugin.Extensions;
using AudioOutputPlugin.Types;

namespace AudioOutputPlugin.ViewModels
{
    internal class MainViewModel : BaseViewModel
    {
        #region Private fields
        private string _bannerMsg;
        #endregion

        #region Public properties
        public string BannerMsg
        {
            get => _bannerMsg;
            set
            {
                value = value.IsValid() ? value : null;
                SetProperty(ref _bannerMsg, value);
            }
        }
        #endregion

        #region Public functions
        /// <summary>
        /// Init is queued on the UI dispatcher, so the subscription and the initial "Loading..."
        /// message happen after construction returns.
        /// </summary>
        public MainViewModel() => Utilities.I.RunOnUi(Init);
        #endregion

        #region Private functions
        private void Init()
        {
            Aggregator.GetEvent<BannerMessageEvent>().Subscribe(msg =>
            {
                BannerMsg = msg;
            });
            Utilities.I.DisplayMsg();
        }
        #endregion
    }
}
