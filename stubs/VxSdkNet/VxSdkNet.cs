// Stand-in for the VxSdkNet library: the VMS content (devices, situations, monitors,
// data objects) is kept in a small JSON file; events are raised by the host via RaiseEvent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VxSdkNet
{
    public static class Filters
    {
        public enum Value { ReturnAll, DeviceType, Status, DeviceId }
    }

    public static class Results
    {
        public enum Value { OK, Unauthorized, InvalidParameter }
    }

    public class VXSystem
    {
        public delegate void EventDelegate(Event systemEvent);

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            Formatting = Formatting.Indented
        };
        private readonly string _path;
        private readonly Content _content;
        private readonly Dictionary<string, List<EventDelegate>> _subscriptions = new Dictionary<string, List<EventDelegate>>();

        public VXSystem(string baseUri)
        {
            _path = baseUri.StartsWith("file:") ? new Uri(baseUri).LocalPath : baseUri;
            _content = JsonConvert.DeserializeObject<Content>(File.ReadAllText(_path), JsonSettings) ?? new Content();
            foreach (DataObject o in _content.DataObjects)
            {
                o.Owner = this;
            }
        }

        public List<Situation> Situations => _content.Situations;

        public List<DataObject> DataObjects => _content.DataObjects;

        public Results.Value Login(string authToken)
        {
            // Any non-empty token gives OK here and nothing is checked, unlike the real library,
            // which logs in to the system.
            return string.IsNullOrEmpty(authToken) ? Results.Value.Unauthorized : Results.Value.OK;
        }

        public List<Device> GetDevices(Dictionary<Filters.Value, string> filters)
        {
            return _content.Devices.Where(d => Matches(filters, Filters.Value.DeviceType, d.Type.ToString())
                && Matches(filters, Filters.Value.Status, d.State)
                && Matches(filters, Filters.Value.DeviceId, d.Id)).ToList();
        }

        public List<Monitor> GetMonitors(Dictionary<Filters.Value, string> filters)
        {
            return _content.Monitors.Where(m => Matches(filters, Filters.Value.DeviceId, m.Number.ToString(), m.Id)).ToList();
        }

        public Results.Value AddDataObject(NewDataObject obj)
        {
            lock (_content)
            {
                _content.DataObjects.Add(new DataObject
                {
                    Id = Guid.NewGuid().ToString(),
                    ClientType = obj.ClientType,
                    IsPrivate = obj.IsPrivate,
                    Data = obj.Data,
                    Owner = this
                });
            }
            Save();
            return Results.Value.OK;
        }

        public Results.Value SubscribeToEventsByType(EventDelegate callback, List<Situation> situations)
        {
            lock (_subscriptions)
            {
                foreach (Situation s in situations)
                {
                    List<EventDelegate> list;
                    if (!_subscriptions.TryGetValue(s.Type, out list))
                    {
                        _subscriptions[s.Type] = list = new List<EventDelegate>();
                    }
                    list.Add(callback);
                }
            }
            return Results.Value.OK;
        }

        public void RaiseEvent(Event systemEvent)
        {
            List<EventDelegate> list;
            EventDelegate[] callbacks;
            lock (_subscriptions)
            {
                callbacks = _subscriptions.TryGetValue(systemEvent.SituationType, out list) ? list.ToArray() : new EventDelegate[0];
            }
            foreach (EventDelegate c in callbacks)
            {
                c(systemEvent);
            }
        }

        internal void Save()
        {
            lock (_content)
            {
                File.WriteAllText(_path, JsonConvert.SerializeObject(_content, JsonSettings));
            }
        }

        private static bool Matches(Dictionary<Filters.Value, string> filters, Filters.Value key, params string[] values)
        {
            string wanted;
            return filters == null || !filters.TryGetValue(key, out wanted)
                || values.Any(v => string.Equals(v, wanted, StringComparison.OrdinalIgnoreCase));
        }

        private class Content
        {
            public List<Device> Devices { get; set; } = new List<Device>();
            public List<Situation> Situations { get; set; } = new List<Situation>();
            public List<Monitor> Monitors { get; set; } = new List<Monitor>();
            public List<DataObject> DataObjects { get; set; } = new List<DataObject>();
        }
    }

    public class Device
    {
        public enum Types { Camera, Monitor, Encoder }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Ip { get; set; }
        public string State { get; set; }
        public Types Type { get; set; }
        public List<DataSource> DataSources { get; set; } = new List<DataSource>();
    }

    public class DataSource
    {
        public enum Types { RealTimeVideo, RealTimeAudio }

        public string Id { get; set; }
        public Types Type { get; set; }
    }

    public class Monitor
    {
        public string Id { get; set; }
        public int Number { get; set; }
        public List<MonitorCell> MonitorCells { get; set; } = new List<MonitorCell>();
    }

    public class MonitorCell
    {
        private string _dataSourceId;

        public string DataSourceId
        {
            get { return _dataSourceId; }
            set { _dataSourceId = value; IsLive = true; }
        }

        [JsonIgnore]
        public bool IsLive { get; private set; }

        public void GoToLive()
        {
            IsLive = true;
        }
    }

    public class Situation
    {
        public string Type { get; set; }
        public string Name { get; set; }
    }

    public class Event
    {
        public enum AckStates { Normal, Auto, Acked, Silenced }

        public string SituationType { get; set; }
        public AckStates AckState { get; set; }
        public List<KeyValuePair<string, string>> Properties { get; set; } = new List<KeyValuePair<string, string>>();
        public string SourceDeviceId { get; set; }
    }

    public class DataObject
    {
        private string _data;
        internal VXSystem Owner;

        public string Id { get; set; }
        public string ClientType { get; set; }
        public bool IsPrivate { get; set; }

        public string Data
        {
            get { return _data; }
            set { _data = value; Owner?.Save(); }
        }
    }

    public class NewDataObject
    {
        public string ClientType { get; set; }
        public bool IsPrivate { get; set; }
        public string Data { get; set; }
    }
}
