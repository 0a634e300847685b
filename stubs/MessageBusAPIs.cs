// Stands in for the managed API of the product's message bus (RTX64MessageBusManaged), which can't
// be had: only the members that the tray calls.
//
// Transport: processes on this machine exchange messages through a spool folder, the environment
// variable RTX64_MESSAGEBUS_DIR, else RTX64MessageBus under the system temp path. Each subsystem id
// has a subfolder; each message is one file there, holding the type as a little-endian int32 and then
// the data. A sender writes the file under a temporary name and then renames it, so no reader sees
// half a message; names sort oldest first.
//
// Data layouts that the tray reads (int32 little-endian, strings ASCII, each ending in a NUL):
//   RTMB_MESSAGE_TYPE_LICENSE: ErrorCode, MajorVersion, MinorVersion (int32), then ProductName,
//                              Message, ExpireDate (strings).
//   RTMB_MESSAGE_TYPE_NOTIFY:  IconType (int32, numbered as ToolTipIcon), then Title, Body (strings).
//   RTMB_MESSAGE_TYPE_NORMAL:  the text, ASCII.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RTX64MessageBusManaged
{
    public enum RTMB_MESSAGE_TYPE
    {
        RTMB_MESSAGE_TYPE_DEBUG = 0,
        RTMB_MESSAGE_TYPE_NORMAL = 1,
        RTMB_MESSAGE_TYPE_LICENSE = 3,
        RTMB_MESSAGE_TYPE_NOTIFY = 4
    }

    public class LicenseMessage
    {
        public int ErrorCode { get; set; }
        public string ProductName { get; set; }
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public string Message { get; set; }
        public string ExpireDate { get; set; }
    }

    public class NotifyMessage
    {
        public string Title { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Numbered as ToolTipIcon: 0 None, 1 Info, 2 Warning, 3 Error.
        /// </summary>
        public int IconType { get; set; }
    }

    public static class MessageBusAPIs
    {
        private const string MessageExtension = ".msg";
        private static readonly object HandleLock = new object();
        private static int _handle;
        private static bool _isOpen;
        private static long _sequence;

        private static string BusDir
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("RTX64_MESSAGEBUS_DIR");
                return string.IsNullOrWhiteSpace(dir) ? Path.Combine(Path.GetTempPath(), "RTX64MessageBus") : dir;
            }
        }

        private static string SubsystemDir(int subsystemId)
        {
            var dir = Path.Combine(BusDir, subsystemId.ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Puts the message on the bus for the subsystem. The last argument changes nothing here.
        /// </summary>
        public static void RtmbSend(int subsystemId, RTMB_MESSAGE_TYPE type, byte[] data, bool wait)
        {
            var dir = SubsystemDir(subsystemId);
            // Ticks, then this process and its own count, so that names sort oldest first.
            var name = string.Format("{0:D19}-{1:D10}-{2:D19}", DateTime.UtcNow.Ticks,
                System.Diagnostics.Process.GetCurrentProcess().Id, Interlocked.Increment(ref _sequence));
            var temporary = Path.Combine(dir, name + ".tmp");
            using (var writer = new BinaryWriter(File.Create(temporary)))
            {
                writer.Write((int)type);
                writer.Write(data);
            }
            File.Move(temporary, Path.Combine(dir, name + MessageExtension));
        }

        /// <summary>
        /// Waits until a message for one of the subsystems is on the bus, then takes the oldest off
        /// it. Throws when RtmbClose is called while it waits.
        /// </summary>
        public static void RtmbRecieve(int[] subsystemIds, out RTMB_MESSAGE_TYPE type, out int subsystemId, out byte[] data)
        {
            var folders = subsystemIds.Select(id => new { id, folder = SubsystemDir(id) }).ToArray();
            int handle;
            lock (HandleLock)
            {
                _isOpen = true;
                handle = _handle;
            }

            while (true)
            {
                lock (HandleLock)
                {
                    if (!_isOpen || handle != _handle)
                        throw new ObjectDisposedException("RTX64MessageBus", "The message bus was closed.");
                }

                var oldest = folders
                    .SelectMany(bus => Directory.GetFiles(bus.folder, "*" + MessageExtension).Select(file => new { bus.id, file }))
                    .OrderBy(message => Path.GetFileName(message.file), StringComparer.Ordinal)
                    .FirstOrDefault();
                if (oldest != null)
                {
                    // The rename takes the message; a receiver that loses the race looks again.
                    var taken = oldest.file + ".taken";
                    try
                    {
                        File.Move(oldest.file, taken);
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                    var bytes = File.ReadAllBytes(taken);
                    File.Delete(taken);
                    type = (RTMB_MESSAGE_TYPE)BitConverter.ToInt32(bytes, 0);
                    subsystemId = oldest.id;
                    data = bytes.Skip(4).ToArray();
                    return;
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Closes the bus handle; a receive that waits on it throws, and the next receive opens it
        /// again.
        /// </summary>
        public static void RtmbClose()
        {
            lock (HandleLock)
            {
                _isOpen = false;
                _handle++;
            }
        }

        public static LicenseMessage ByteArrayToLicenseMessage(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                return new LicenseMessage
                {
                    ErrorCode = reader.ReadInt32(),
                    MajorVersion = reader.ReadInt32(),
                    MinorVersion = reader.ReadInt32(),
                    ProductName = ReadString(reader),
                    Message = ReadString(reader),
                    ExpireDate = ReadString(reader)
                };
            }
        }

        public static NotifyMessage ByteArrayToNotifyMessage(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                return new NotifyMessage
                {
                    IconType = reader.ReadInt32(),
                    Title = ReadString(reader),
                    Body = ReadString(reader)
                };
            }
        }

        /// <summary>
        /// Reads ASCII up to a NUL or the end of the data; null when no data is left.
        /// </summary>
        private static string ReadString(BinaryReader reader)
        {
            var stream = reader.BaseStream;
            if (stream.Position >= stream.Length)
                return null;
            var text = new StringBuilder();
            while (stream.Position < stream.Length)
            {
                var b = reader.ReadByte();
                if (b == 0)
                    break;
                text.Append((char)b);
            }
            return text.ToString();
        }
    }
}
