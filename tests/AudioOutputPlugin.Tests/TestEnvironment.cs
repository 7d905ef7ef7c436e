using AudioOutputPlugin.Events;
using AudioOutputPlugin.Models;
using AudioOutputPlugin.Services.AudioService;
using AudioOutputPlugin.Services.AudioService.Audio.Types;
using AudioOutputPlugin.Services.Pdk;
using AudioOutputPlugin.Services.Serenity;
using AudioOutputPlugin.Services.VxSystemProvider;
using AudioOutputPlugin.Types;
using Pelco.Media.Pipeline;
using Pelco.Sys.Aeos.Integration.Interface.Sdk.View;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity;
using Xunit;

// The plug-in's services share Utilities.I and fixed ports, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AudioOutputPlugin.Tests
{
    /// <summary>
    /// Joins the services as the plug-in class does, over a fresh copy of the VMS stand-in's
    /// content.
    /// </summary>
    static class TestEnvironment
    {
        static TestEnvironment()
        {
            var container = new UnityContainer();
            container.RegisterInstance<IEventAggregator>(new EventAggregator());
            new Utilities(container);
        }

        /// <summary>
        /// Settings as they stand after a first load, with the given drivers enabled in order.
        /// </summary>
        public static SettingsModel UseSettings(params DriverModel[] drivers)
        {
            Utilities.I.SettingsModel = new SettingsModel { CamUsername = "admin", CamPassword = "secret" };
            Utilities.I.SettingsModel.Drivers.AddRange(drivers);
            return Utilities.I.SettingsModel;
        }

        public static string CopyOfVms()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            File.Copy(Path.Combine(Utilities.I.RootDir(), "vms.json"), path);
            return path;
        }

        public static Serenity Serenity(string vmsPath, string token = "token")
        {
            return new Serenity(new VxSystemProvider(new Pdk(new TestHost(vmsPath, token))));
        }

        public static void PublishAudio(int length)
        {
            var buffer = new ByteBuffer(Enumerable.Repeat((byte)0x7F, length).ToArray(), 0, length, true);
            Utilities.I.EventAggregator.GetEvent<AudioEvent>().Publish(buffer);
        }

        public static void WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }
    }

    class TestHost : IPluginHost
    {
        public TestHost(string baseUri, string authToken)
        {
            BaseUri = baseUri;
            AuthToken = authToken;
        }

        public string BaseUri { get; }
        public string AuthToken { get; }
        public void RequestShutdown() { }
        public void RequestFullScreen() { }
    }

    /// <summary>
    /// AudioService enumerates Windows sound devices, which Mono lacks; the server only asks
    /// whether something plays.
    /// </summary>
    class PlayingAudioService : IAudioService
    {
        public bool IsPlaying { get; set; }
        public IEnumerable<IAudioSource> Microphones => new IAudioSource[0];
        public Task<IAudioSource> AudioFile(FileItem fileItem) => throw new NotSupportedException();
        public Task<IAudioSource> NullSource(string name) => throw new NotSupportedException();
        public Task Play(IAudioSource source) => throw new NotSupportedException();
        public Task Stop() => throw new NotSupportedException();
    }
}
