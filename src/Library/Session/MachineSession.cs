/*
 * Keeps a machine session alive for the current OS user and acts on server packets addressed to
 * that user. Construction sends one keep-alive ping at once and then one every 30 seconds from a
 * timer, all through UdpClientHandler.Client, whose first use also opens the socket and starts
 * receiving. Incoming packets are filtered by Environment.UserName and dispatched by type, and
 * every handling failure is logged rather than thrown. Dispose stops the timer before the base
 * Dispose runs.
 */
using System;
using System.ComponentModel;
using System.Timers;
using log4net;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.UdpCaller;

namespace FennoNo.SmartJobManager.Library.Session
{
    public class MachineSession : Session
    {
        private Timer _sessionKeepAliveTimer;

        /// <summary>
        /// Built on first read; System.Timers.Timer repeats by default, so Elapsed fires every 30 s
        /// until it is stopped.
        /// </summary>
        private Timer sessionKeepAliveTimer
        {
            get
            {
                if (_sessionKeepAliveTimer == null)
                {
                    _sessionKeepAliveTimer = new Timer {Interval = 30000};
                    _sessionKeepAliveTimer.Elapsed += SessionKeepAliveTimerElapsed;
                }
                return _sessionKeepAliveTimer;
            }
        }

        private void SessionKeepAliveTimerElapsed(object sender, ElapsedEventArgs e)
        {
            UdpClientHandler.Client.KeepAlive(Environment.UserName);
        }

        public MachineSession(User user) : base(user)
        {
            // If the server name does not resolve, the UdpConnectionException from Send leaves
            // this constructor before the timer starts.
            UdpClientHandler.Client.KeepAlive(Environment.UserName);
            sessionKeepAliveTimer.Start();
        }

        protected override void UdpClientHandlerOnPacketReceived(object sender, Packet e)
        {
            try
            {
                log.Info("MachineSession UdpClientHandler_PacketReceived event " +
                         Enum.GetName(typeof(Packet.MessageTypes), e.PacketType) + "! ");

                // Each packet is logged first, then dropped when it is meant for another user or
                // carries no user name.
                if (e.UserName != Environment.UserName)
                {
                    return;
                }

                switch (e.PacketType)
                {
                    case Packet.MessageTypes.RefreshJobs:
                        // Blocks this thread until the refresh ends; GetResult rethrows the task's
                        // own exception for the catch below.
                        JobManager.RefreshJobs(true).GetAwaiter().GetResult();
                        break;

                    case Packet.MessageTypes.SettingsUpdated:
                        ServerInfoModel.UpdatedCurrentServerInfo();
                        break;

                    case Packet.MessageTypes.ResourcesUpdated:
                        if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.MachineSession)
                        {
                            UpdateUser();
                        }
                        break;

                    case Packet.MessageTypes.PopupAction:
                        if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.MachineSession || SessionManager.UserSession == null)
                        {
                            PresentPopupAction(e);
                        }
                        break;

                    case Packet.MessageTypes.Unknown:
                    case Packet.MessageTypes.RefreshData:
                    case Packet.MessageTypes.PingLogin:
                    case Packet.MessageTypes.SendJobToPrinter:
                    case Packet.MessageTypes.PopupNotice:
                    case Packet.MessageTypes.PopupInformation:
                    case Packet.MessageTypes.PopupWarning:
                    case Packet.MessageTypes.PopupError:
                        break;
                    default:
                        // An undefined code, such as a packet whose first four bytes read 9, ends
                        // here and is logged by the catch instead of escaping.
                        throw new InvalidEnumArgumentException("PacketType", (int) e.PacketType, typeof(Packet.MessageTypes));
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occured in udp packet received handler",ex);
            }
        }

        public override void Dispose()
        {
            // Works on the field, not the lazy property, so a second Dispose finds null instead of
            // building a new timer.
            _sessionKeepAliveTimer?.Stop();
            _sessionKeepAliveTimer = null;
            base.Dispose();
        }
    }
}
