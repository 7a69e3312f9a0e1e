/*
 * Gives a driver a trace logger, ASCOM profile access and an optional .NET Remoting link to a
 * server object at a fixed local TCP endpoint. CreateAndConnectToServer registers a TCP client
 * channel if none named "tcp" exists, gets a proxy for T and hands it to the subclass's
 * ConnectClient; if any of that throws, the proxy is dropped and the driver goes on alone.
 * SendMessageToServer passes calls to the proxy only while the link is up, ServerCommand is set
 * and Closing is not, and it logs failures instead of throwing. CloseClient and Dispose end the
 * link with one last forced message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using ASCOM.Utilities;
using FLI.Server.Contracts;

namespace ASCOM.FLI
{
    /// <summary>
    /// The driver's base: its trace, its profile, and its link to the FLI server, which serves T over
    /// .NET Remoting on this machine. Without a server the driver works alone.
    /// </summary>
    public abstract class ScsServiceDriverBase<T> : IDisposable where T : class
    {
        internal const int ServerPort = 47251;
        internal const string ServerObjectUri = "FliServer";
        private static readonly string ServerUrl = $"tcp://localhost:{ServerPort}/{ServerObjectUri}";
        /// <summary>
        /// Guards the check-then-register below, since RegisterChannel throws when a channel of the
        /// same name is already registered, e.g. when two drivers connect at once.
        /// </summary>
        private static readonly object ChannelSync = new object();

        private readonly TraceLogger _logger;
        private bool _clientConnected;

        protected ScsServiceDriverBase()
        {
            _logger = new TraceLogger(LogName);
        }

        protected abstract string LogName { get; }

        protected abstract AscomDriver AscomDriver { get; }

        protected bool IsLogEnabled
        {
            get => _logger.Enabled;
            set => _logger.Enabled = value;
        }

        /// <summary>Messages reach the server only while this is set and the driver is not Closing.</summary>
        protected bool ServerCommand { get; set; }

        protected bool Closing { get; set; }

        protected T ServiceProxy { get; private set; }

        protected abstract void ReadProfile(Profile driverProfile);

        protected abstract void WriteProfile(Profile driverProfile);

        protected abstract void ConnectClient(T proxy);

        protected abstract void CloseClient(T proxy);

        protected void ReadProfile()
        {
            using (var profile = new Profile())
            {
                ReadProfile(profile);
            }
        }

        protected void WriteProfile()
        {
            using (var profile = new Profile())
            {
                WriteProfile(profile);
            }
        }

        protected void LogMessage(string message) => LogMessage(LogName, message);

        protected void LogMessage(string identifier, string message) => _logger.LogMessage(identifier, message);

        protected void LogError(string message) => LogMessage("Error", message);

        protected void LogError(Exception ex) => LogMessage("Error", ex.ToString());

        protected void LogStart(string message) => LogMessage("Start", message);

        protected void LogFinish(string message) => LogMessage("Finish", message);

        protected void CreateAndConnectToServer()
        {
            try
            {
                lock (ChannelSync)
                {
                    if (ChannelServices.GetChannel("tcp") == null)
                    {
                        ChannelServices.RegisterChannel(new TcpClientChannel(), false);
                    }
                }
                LogMessage($"Connecting the {AscomDriver} driver to the FLI server at {ServerUrl}");
                // Activator.GetObject only builds a proxy and does not contact the server, so a
                // missing server shows up as an exception from the first real call, here
                // ConnectClient, which the catch turns into driving without a server.
                ServiceProxy = (T)Activator.GetObject(typeof(T), ServerUrl);
                // Set before ConnectClient runs so that unforced messages the subclass sends from
                // it pass the gate in SendMessageToServer.
                _clientConnected = true;
                ConnectClient(ServiceProxy);
            }
            catch (Exception ex)
            {
                LogMessage($"No FLI server, going on without one: {ex.Message}");
                _clientConnected = false;
                ServiceProxy = null;
            }
        }

        protected bool CheckClientState() => _clientConnected && ServiceProxy != null;

        /// <summary>Ends the link; ServiceProxy stays, so a forced last message still reaches the server.</summary>
        protected void CloseClient()
        {
            if (CheckClientState())
            {
                // Cleared before the send so no unforced message goes out after this point; the
                // forced send still reaches the proxy and runs the subclass's CloseClient(T).
                _clientConnected = false;
                SendMessageToServer(CloseClient, true);
            }
        }

        protected void SendMessageToServer(Action<T> message, bool force = false)
        {
            var proxy = ServiceProxy;
            // Forced messages skip the ServerCommand, Closing and connection checks but still need
            // a proxy: after Dispose the proxy is null, so even a forced send is dropped.
            if (proxy == null || !force && (!ServerCommand || Closing || !_clientConnected))
            {
                return;
            }
            try
            {
                // Any exception, remoting failures included, is logged here and does not reach the
                // caller.
                message(proxy);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Sends only on a change: with field 3, value 3 does nothing, while value 4 stores 4 and
        /// then sends. The field is updated even when the gate drops the message, so that change is
        /// not sent again later.
        /// </summary>
        protected void SendMessageToServer<TValue>(ref TValue field, TValue value, Action<T> message)
        {
            if (EqualityComparer<TValue>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            SendMessageToServer(message);
        }

        public void Dispose()
        {
            // CloseClient does nothing when the link never came up; clearing the proxy afterwards
            // turns every later send, forced or not, into a no-op.
            CloseClient();
            ServiceProxy = null;
        }
    }
}
