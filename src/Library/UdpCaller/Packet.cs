/*
 * Converts a server message between an object and its datagram form. The datagram holds a 4-byte
 * type code in the machine's byte order, then a NUL-terminated UTF-8 user name and an optional
 * NUL-terminated message. The byte constructor parses what ToByte writes.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;

namespace FennoNo.SmartJobManager.Library.UdpCaller
{
    [Serializable]
    public class Packet
    {
        #region Enumerations

        public enum MessageTypes
        {
            Unknown = -1,
            RefreshJobs = 2,
            RefreshData = 3,
            PingLogin = 4,
            SendJobToPrinter = 5,
            PopupAction = 6,
            SettingsUpdated = 7,
            ResourcesUpdated = 8,
            PopupNotice = 10,
            PopupInformation = 11,
            PopupWarning = 12,
            PopupError = 13
        }

        #endregion

        #region Properties

        public MessageTypes PacketType { get; set; }

        public string? UserName { get; set; }

        public string? Message { get; set; }

        #endregion

        #region Constructors

        public Packet()
        {
        }

        public Packet(byte[] data)
        {
            // Fewer than 4 bytes make ToInt32 throw; the code is cast unchecked, so values absent
            // from MessageTypes pass through.
            PacketType = (MessageTypes) BitConverter.ToInt32(data, 0);

            if (data.Length <= 4) return;

            // Example: the bytes after the code, "bob\0pc1\0", split into "bob", "pc1" and an
            // empty tail, giving UserName "bob" and Message "pc1".
            var strArray = Encoding.UTF8.GetString(data, 4, data.Length - 4).Split('\0');

            if (strArray.Length > 0)
            {
                UserName = strArray[0];
            }

            if (strArray.Length > 1)
            {
                Message = strArray[1];
            }
        }

        #endregion

        #region Serialize

        public byte[] ToByte()
        {
            var result = new List<byte>();

            result.AddRange(BitConverter.GetBytes((int) PacketType));
            var tmpBytes = Encoding.UTF8.GetBytes(UserName + "\0");
            result.AddRange(tmpBytes);
            // A null or empty message writes no bytes, so it reads back as null.
            if (string.IsNullOrEmpty(Message)) return result.ToArray();
            tmpBytes = Encoding.UTF8.GetBytes(Message + "\0");
            result.AddRange(tmpBytes);
            return result.ToArray();
        }

        #endregion
    }
}
