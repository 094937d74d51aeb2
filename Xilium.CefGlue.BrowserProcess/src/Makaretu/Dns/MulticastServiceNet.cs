/*
 * One multicast DNS listener and sender on one network adapter: a UDP socket bound to port 5353
 * that has joined 224.0.0.251 on that adapter's IPv4 address and sends through it. Received
 * messages are parsed and raised as queries or answers; messages that do not parse are dropped, and
 * a handler that throws is reported on standard error.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Makaretu.Dns
{
    /// <summary>
    /// Multicast service on one network interface.
    /// </summary>
    public class MulticastServiceNet
    {
        static readonly IPAddress MulticastAddress = IPAddress.Parse("224.0.0.251");
        const int MulticastPort = 5353;

        private readonly NetworkInterface nic;
        private UdpClient client;

        public MulticastServiceNet(NetworkInterface nic)
        {
            this.nic = nic;
        }

        /// <summary>
        ///   Raised when a DNS query is received.
        /// </summary>
        public event EventHandler<MessageEventArgs> QueryReceived;

        /// <summary>
        ///   Raised when a DNS answer is received.
        /// </summary>
        public event EventHandler<MessageEventArgs> AnswerReceived;

        /// <summary>
        ///   Joins the multicast group on the adapter and starts receiving. An adapter without an
        ///   IPv4 address gets no socket.
        /// </summary>
        public void Start()
        {
            var address = nic.GetIPProperties().UnicastAddresses
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (address == null)
                return;

            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Linux hands a socket bound to the any-address the groups every socket joined
            // (IP_MULTICAST_ALL); off, this socket hears only its own adapter.
            if (OperatingSystem.IsLinux())
                socket.SetRawSocketOption(0, 49, BitConverter.GetBytes(0));
            socket.Bind(new IPEndPoint(IPAddress.Any, MulticastPort));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MulticastAddress, address));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
            client = new UdpClient { Client = socket };
            _ = Receive(client);
        }

        public void Stop()
        {
            client?.Dispose();
            client = null;
        }

        public void SendQuery(Message msg) => Send(msg);

        public void SendAnswer(Message msg) => Send(msg);

        private void Send(Message msg)
        {
            var bytes = msg.ToByteArray();
            client?.Send(bytes, bytes.Length, new IPEndPoint(MulticastAddress, MulticastPort));
        }

        private async Task Receive(UdpClient udp)
        {
            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udp.ReceiveAsync();
                }
                catch (Exception)
                {
                    // The socket was closed by Stop.
                    return;
                }

                var message = new Message();
                try
                {
                    message.Read(result.Buffer, 0, result.Buffer.Length);
                }
                catch (Exception)
                {
                    continue;
                }

                var args = new MessageEventArgs { Message = message };
                try
                {
                    if (message.IsQuery)
                        QueryReceived?.Invoke(this, args);
                    else
                        AnswerReceived?.Invoke(this, args);
                }
                catch (Exception e)
                {
                    // A failing handler loses this message, not the listener.
                    Console.Error.WriteLine($"[mdns] {nic.Name}: handler failed: {e.GetType().Name}: {e.Message}");
                }
            }
        }
    }
}
