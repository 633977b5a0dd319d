/*
 * A logged-in user's session that keeps the server informed while it lives and can end itself
 * after a timeout. The two-argument constructor sends a keep-alive right away and then every 30
 * seconds over UDP. When the timeout is positive, it also starts a timer whose tick ends the
 * session through OnSessionEnded. Incoming packets for this user update server settings, schedule
 * a user refresh or show a popup.
 */
using System;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.UdpCaller;
using Timer = System.Timers.Timer;

namespace FennoNo.SmartJobManager.Library.Session
{
    public class UserSession : Session
    {
        private const int SessionKeepAliveInterval = 30 * 1000;
        private readonly Timer _sessionTimer;
        private readonly Timer _sessionKeepAliveTimer;

        public TimeSpan SessionTimeout { get; }

        /// <summary>
        /// This constructor starts no timers and sends no keep-alive, which is why Dispose checks
        /// for null timers.
        /// </summary>
        public UserSession(User user)
            : base(user)
        {
        }

        public UserSession(User user, TimeSpan timeout)
            : base(user)
        {
            SessionTimeout = timeout;
            // A zero or negative timeout means the session never expires by time, and
            // _sessionTimer then stays null.
            if (SessionTimeout > TimeSpan.Zero)
            {
                _sessionTimer = new Timer() { Interval = SessionTimeout.TotalMilliseconds };
                _sessionTimer.Elapsed += SessionTimer_Elapsed;
                _sessionTimer.Start();
            }

            UdpClientHandler.Client.KeepAlive(user.Username);

            _sessionKeepAliveTimer = new Timer() { Interval = SessionKeepAliveInterval };
            _sessionKeepAliveTimer.Elapsed += SessionKeepAliveTimerElapsed;
            _sessionKeepAliveTimer.Start();
        }

        private void SessionTimer_Elapsed(object sender, EventArgs e)
        {
            OnSessionEnded();
        }

        private void SessionKeepAliveTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Reads User, which first fetches a fresh user from the server when an update is
            // pending.
            UdpClientHandler.Client.KeepAlive(User.Username);
        }

        /// <summary>
        /// Logging out raises SessionEnded and then asks the server to log the user out, the same
        /// path a timeout takes.
        /// </summary>
        public void Logout()
        {
            OnSessionEnded();
        }

        public override void Dispose()
        {
            // _sessionTimer is null when the timeout was not positive or the one-argument
            // constructor was used.
            if (_sessionTimer != null)
            {
                _sessionTimer.Stop();
                _sessionTimer.Dispose();
            }
            _sessionKeepAliveTimer?.Stop();
            _sessionKeepAliveTimer?.Dispose();
            base.Dispose();
        }

        protected override void UdpClientHandlerOnPacketReceived(object sender, Packet e)
        {
            try
            {
                log.Info($"UserSession UdpClientHandler_PacketReceived event {Enum.GetName(typeof(Packet.MessageTypes), e.PacketType) }!");
                // Packets for other user names are ignored; the packet type is logged first for
                // every packet.
                if (e.UserName != User.Username)
                {
                    return;
                }
                switch (e.PacketType)
                {
                    case Packet.MessageTypes.SettingsUpdated:
                        ServerInfoModel.UpdatedCurrentServerInfo();
                        break;
                    case Packet.MessageTypes.ResourcesUpdated:
                        UpdateUser();
                        break;
                    case Packet.MessageTypes.PopupAction:
                        PresentPopupAction(e);
                        break;
                    case Packet.MessageTypes.RefreshJobs:
                    case Packet.MessageTypes.RefreshData:
                    case Packet.MessageTypes.PingLogin:
                    case Packet.MessageTypes.SendJobToPrinter:
                    case Packet.MessageTypes.PopupNotice:
                    case Packet.MessageTypes.PopupInformation:
                    case Packet.MessageTypes.PopupWarning:
                    case Packet.MessageTypes.PopupError:
                    case Packet.MessageTypes.Unknown:
                        break;
                    // A type outside the listed values throws, and the catch below turns that into
                    // a logged error.
                    default:
                        throw new System.ComponentModel.InvalidEnumArgumentException(nameof(e.PacketType), (int)e.PacketType, typeof(Packet.MessageTypes));
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occured in udp packet received handler", ex);
            }
        }
    }
}
