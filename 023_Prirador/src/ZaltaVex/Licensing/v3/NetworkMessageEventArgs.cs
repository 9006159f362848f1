/*
 * Carries a command and its result together as event data; both can be set at construction or
 * changed later through the properties.
 */
#pragma warning disable 1591
using System;
using System.Web;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
    // A class to store the event args:
    internal class NetworkMessageEventArgs : EventArgs
    {
        private NetworkMessageCommand _command;
        private NetworkMessageResult _result;

        // constructor:
        public NetworkMessageEventArgs()
        { }

        /// <summary>
        /// Stores both values as given, with no null check; the parameterless constructor leaves
        /// them at their defaults.
        /// </summary>
        public NetworkMessageEventArgs(NetworkMessageCommand command, NetworkMessageResult result)
        {
            _command = command;
            _result = result;
        }

        public NetworkMessageCommand Command
        {
            get { return _command; }
            set { _command = value; }
        }

        public NetworkMessageResult Result
        {
            get { return _result; }
            set { _result = value; }
        }
    }
}
