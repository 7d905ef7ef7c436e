/*
 * A shared helper reachable through the static I, which the constructor sets to the most recently
 * built instance. It resolves services from the Unity container and publishes banner, key and
 * settings messages through the resolved Prism event aggregator. It also queues actions onto the
 * WPF dispatcher, hashes strings and files with MD5, and reads and writes JSON that omits nulls.
 * It finds local IPv4 addresses and a MAC address that forms the plugin id.
 */
using AudioOutputPlugin.Events;
using AudioOutputPlugin.Models;
using Newtonsoft.Json;
using Prism.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Unity;

namespace AudioOutputPlugin.Types
{
    internal class Utilities
    {
        #region Private fields
        #endregion

        #region Public properties
        public static Utilities I { get; private set; }
        /// <summary>
        /// Resolved from the container on every read rather than stored.
        /// </summary>
        public IEventAggregator EventAggregator => Resolve<IEventAggregator>();
        private IUnityContainer _container { get; }

        public SettingsModel SettingsModel { get; set; }
        #endregion

        #region Public functions
        public Utilities(IUnityContainer container)
        {
            _container = container;
            I = this;
        }

        public void RunOnUi(Action action)
        {
            // BeginInvoke queues the action and returns at once, so callers cannot rely on it
            // having run when RunOnUi returns.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => action.Invoke()));
        }

        public T Resolve<T>()
        {
            return _container.Resolve<T>();
        }

        public Task<string> Md5(string input)
        {
            return Task.Run(() =>
            {
                using (var md5 = MD5.Create())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(input);
                    byte[] data = md5.ComputeHash(bytes);
                    StringBuilder sBuilder = new StringBuilder();

                    for (int i = 0; i < data.Length; i++)
                    {
                        // Each byte becomes two upper-case hex digits, so the 16-byte MD5 digest
                        // gives a 32-character string.
                        sBuilder.Append(data[i].ToString("X2"));
                    }

                    return sBuilder.ToString();
                }
            });
        }

        public T GetResult<T>(Task<T> task)
        {
            // Awaits the task on a pool thread and blocks the caller on Result until it ends; a
            // fault surfaces wrapped in an AggregateException.
            return Task.Run(async () => await task).Result;
        }

        public void RunAsync<T>(Task<T> task)
        {
            Task.Run(async () => await task).Wait();
        }

        public Task<string> Md5File(string path)
        {
            if(!System.IO.File.Exists(path))
            {
                // A missing file yields an empty string rather than an exception.
                return Task.FromResult(string.Empty);
            }
            return Task.Run(() =>
            {
                using (var md5 = MD5.Create())
                {
                    byte[] bytes = System.IO.File.ReadAllBytes(path);
                    byte[] data = md5.ComputeHash(bytes);
                    StringBuilder sBuilder = new StringBuilder();

                    for (int i = 0; i < data.Length; i++)
                    {
                        sBuilder.Append(data[i].ToString("X2"));
                    }

                    return sBuilder.ToString();
                }
            });
        }

        public int RtspPort()
        {
            return 554;
        }

        public string Serialize<T>(T obj)
        {
            // Members whose value is null are left out of the JSON text.
            return JsonConvert.SerializeObject(obj, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        public T Deserialize<T>(string data)
        {
            return JsonConvert.DeserializeObject<T>(data, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        public void DisplayMsg(string msg = "Loading...")
        {
            EventAggregator.GetEvent<BannerMessageEvent>().Publish(msg);
        }

        public void KeyUpMsg(Key key)
        {
            EventAggregator.GetEvent<KeyUpEvent>().Publish(key);
        }

        public void SettingsUpdatedMsg(string settings)
        {
            EventAggregator.GetEvent<SettingsUpdatedEvent>().Publish(settings);
        }

        public IEnumerable<IPAddress> GetIps()
        {
            // Only the IPv4 addresses found for this host name are kept.
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork);
        }

        public string RootDir()
        {
            return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public string GetUniquePluginId()
        {            
            string uniqueMacAddress = GetFirstMacAddress();
            // The id is a fixed prefix plus the MAC address text, which is empty when no interface
            // qualifies.
            return "com.pelco.AudioOutputManagerPlugin_" + uniqueMacAddress;
        }

        public string GetFirstMacAddress()
        {
            string macAddress = string.Empty;

            // Looks for interfaces that are up, have at least one gateway and carry an IPv4
            // unicast address, and returns the hex MAC of the first such interface in enumeration
            // order.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(i => i.OperationalStatus == OperationalStatus.Up))
            {
                if(nic.GetIPProperties().GatewayAddresses.FirstOrDefault() != null)
                {
                    foreach (var ipInfo in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ipInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            macAddress = nic.GetPhysicalAddress().ToString();
                            // This break only leaves the address loop; the check below stops the
                            // interface loop once a MAC is found.
                            break;
                        }                        
                    }
                }

                if (!string.IsNullOrEmpty(macAddress))
                    break;
            }

            return macAddress;
        }
        #endregion
    }
}
