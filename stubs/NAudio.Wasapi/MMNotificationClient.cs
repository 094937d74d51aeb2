/*
 * Stand-in for NAudio.CoreAudioApi's endpoint notifications: the IMMNotificationClient that a
 * program registers with MMDeviceEnumerator.RegisterEndpointNotificationCallback is told, for every
 * role, when the default render or capture endpoint of the simulated media devices changes, by any
 * process.
 */
using Windows.Simulation;

namespace NAudio.CoreAudioApi
{
    public struct PropertyKey
    {
    }

    internal sealed class EndpointNotifications
    {
        private static readonly Role[] Roles = [Role.Console, Role.Multimedia, Role.Communications];
        private readonly object gate = new();
        private readonly List<Interfaces.IMMNotificationClient> clients = new();
        private Dictionary<DataFlow, string?> defaults = new();

        public int Register(Interfaces.IMMNotificationClient client)
        {
            lock (gate)
            {
                if (clients.Count == 0)
                {
                    defaults = Defaults();
                    SimulatedMediaDevices.Changed += Poll;
                }
                clients.Add(client);
            }
            return 0;
        }

        private static Dictionary<DataFlow, string?> Defaults()
        {
            var devices = SimulatedMediaDevices.Load();
            string? Default(MediaDeviceKind kind) => devices.FirstOrDefault(d => d.Kind == kind && d.IsDefault)?.EndpointId;
            return new() { [DataFlow.Render] = Default(MediaDeviceKind.AudioRender), [DataFlow.Capture] = Default(MediaDeviceKind.AudioCapture) };
        }

        /// <summary>
        /// Only default changes are reported. OnDeviceAdded, OnDeviceRemoved, OnDeviceStateChanged
        /// and OnPropertyValueChanged, which Windows also sends, are never called here.
        /// </summary>
        private void Poll()
        {
            List<(DataFlow Flow, string? Id)> changed;
            Interfaces.IMMNotificationClient[] notified;
            lock (gate)
            {
                var now = Defaults();
                changed = now.Where(kv => defaults[kv.Key] != kv.Value).Select(kv => (kv.Key, kv.Value)).ToList();
                defaults = now;
                notified = clients.ToArray();
            }
            foreach (var (flow, id) in changed)
                foreach (var role in Roles)
                    foreach (var client in notified)
                        client.OnDefaultDeviceChanged(flow, role, id!);
        }
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);

        void OnDeviceAdded(string pwstrDeviceId);

        void OnDeviceRemoved(string deviceId);

        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);

        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }
}
