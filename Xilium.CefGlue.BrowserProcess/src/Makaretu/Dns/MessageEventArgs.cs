using System;

namespace Makaretu.Dns
{
    /// <summary>
    ///   Provides data for events that deal with DNS messages.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        /// <summary>
        ///   The received message.
        /// </summary>
        /// <value>
        ///   The received <see cref="Message"/>.
        /// </value>
        public Message Message { get; set; }
    }
}
