/*
 * Runs one multicast DNS listener per network adapter that is up, not loopback and
 * multicast-capable. It rescans the adapters every two minutes, so adapters that appear later also
 * get a listener. Start resets the list and launches the polling loop, and Stop cancels the loop,
 * then stops and forgets every listener. Messages received on any adapter are re-raised through
 * QueryReceived and AnswerReceived together with that adapter. This lets a handler reply on the
 * same adapter through SendAnswer, while SendQuery goes out on all of them. The socket lock guards
 * the list against the polling loop adding entries while sends or Stop walk it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Makaretu.Dns
{
    /// <summary>
    /// Multiple multicast service.
    /// </summary>
    public class MulticastServiceNets
    {
        TimeSpan NetworkInterfaceDiscoveryInterval { get; set; } = TimeSpan.FromMinutes(2);

        private CancellationTokenSource listenerCancellation;
        /// <summary>
        /// Pairs each adapter with its listener. An adapter is keyed by Id and added at most once,
        /// and entries stay until Stop even if the adapter later goes down.
        /// </summary>
        private List<Tuple<NetworkInterface,MulticastServiceNet>> knownNics = new List<Tuple<NetworkInterface, MulticastServiceNet>>();
        private object socketLock = new object();

        /// <summary>
        /// Creates an instance of the <see cref="MulticastServiceNets"/> class.
        /// </summary>
        public MulticastServiceNets() 
        {
        }

        /// <summary>
        /// The first scan runs synchronously before the first await, so Start returns with
        /// listeners already running on the adapters present at that moment. Stop's cancellation
        /// ends the delay with TaskCanceledException, which ends the loop. Any other exception also
        /// ends it silently.
        /// </summary>
        private async void PollNetworkInterfaces()
        {
            try
            {
                while (true)
                {
                    FindNetworkInterfaces();
                    await Task.Delay(this.NetworkInterfaceDiscoveryInterval, listenerCancellation.Token);
                }
            }
            catch (TaskCanceledException)
            {
                // eat it
            }
            catch (Exception)
            {
                // eat it
            }
        }

        private void FindNetworkInterfaces()
        {
            List<Tuple<NetworkInterface, MulticastServiceNet>> known;
            lock (socketLock) { known = knownNics.ToList(); }
            var nics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(nic => nic.SupportsMulticast)
                .Where(nic => !known.Any(k => k.Item1.Id == nic.Id))
                .ToArray();

            for (int i = 0; i < nics.Length; i++)
            {
                var nic = nics[i];

                lock (socketLock)
                {
                    // After Stop no more listeners are started.
                    if (listenerCancellation.IsCancellationRequested)
                        return;
                    var mc = new MulticastServiceNet(nic);
                    // The wrappers capture this iteration's adapter, so handlers learn which
                    // adapter the message arrived on.
                    mc.AnswerReceived += (_, args) => this.AnswerReceived?.Invoke(args.Message, nic);
                    mc.QueryReceived += (_, args) => this.QueryReceived?.Invoke(args.Message, nic);
                    try
                    {
                        mc.Start();
                    }
                    catch (Exception e)
                    {
                        // This adapter stays unknown, so the next scan tries it again.
                        Console.Error.WriteLine($"[mdns] {nic.Name}: start failed: {e.GetType().Name}: {e.Message}");
                        continue;
                    }

                    knownNics.Add(Tuple.Create(nic, mc));
                }
            }
        }

        /// <summary>
        ///   Begin listening for DNS messages.
        /// </summary>
        /// <remarks>
        ///   The service periodically polls the network interfaces.
        /// </remarks>
        public void Start()
        {
            this.listenerCancellation = new CancellationTokenSource();
            knownNics.Clear();

            PollNetworkInterfaces();
        }

        /// <summary>
        ///   Stops listening for DNS messages.
        /// </summary>
        public void Stop()
        {
            if (this.listenerCancellation != null)
                this.listenerCancellation.Cancel();
            lock (socketLock)
            {
                knownNics.ForEach(t => { t.Item2.Stop(); });
                knownNics.Clear();
            }
        }

        /// <summary>
        ///   Nics used in the multicast listener and sender.
        /// </summary>
        public List<Tuple<NetworkInterface, MulticastServiceNet>> Nics
        {
            // Returns the live list rather than a copy, so its contents change as the polling loop
            // adds adapters or Stop clears them.
            get { return knownNics; }
        }

        /// <summary>
        ///   Sends the <see  cref="Message"/> to all hosts via
        ///   all network interfaces.
        /// </summary>
        /// <param name="msg">
        ///   The DNS query message.
        /// </param>
        public void SendQuery(Message msg)
        {
            lock (socketLock)
            {
                knownNics.ForEach(t => { t.Item2.SendQuery(msg); });
            }
        }

        /// <summary>
        ///   Sends the <see  cref="Message"/> to all hosts on the specified interface
        /// </summary>
        /// <param name="msg">
        ///   The DNS answer message.
        /// </param>
        /// <param name="nic">
        ///   The nic to send the answer to.
        /// </param>
        public void SendAnswer(Message msg, NetworkInterface nic)
        {
            lock (socketLock)
            {
                // Adapters are matched by Id, so only the listener on that adapter sends the
                // answer. An adapter not in the list sends nothing.
                knownNics.ForEach(t => { if (t.Item1.Id == nic.Id) t.Item2.SendAnswer(msg); });
            }
        }

        /// <summary>
        ///   Raised when a DNS query is received.
        /// </summary>
        public event Action<Message, NetworkInterface> QueryReceived;

        /// <summary>
        ///   Raised when a DNS answer is received.
        /// </summary>
        public event Action<Message, NetworkInterface> AnswerReceived;
    }
}
