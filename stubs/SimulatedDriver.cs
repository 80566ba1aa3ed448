// Stand-in for the device driver's entry points (session information, channel expansion, runtime
// environment and Initialize): a simulated driver that serves each device's session information
// from a folder of <device>.json files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Stubs
{
    public sealed class SimulatedDriver
    {
        /// <summary>
        /// Returned, with the size needed, when the caller's buffer is too small.
        /// </summary>
        public const int InsufficientBufferSizeErrorCode = -1074134954;

        public const int UnknownResourceErrorCode = -1074118494;

        private readonly string _sessionInformationFolder;

        public SimulatedDriver(string sessionInformationFolder)
        {
            _sessionInformationFolder = sessionInformationFolder;
        }

        public string RuntimeEnvironment { get; private set; }

        public string RuntimeEnvironmentVersion { get; private set; }

        /// <summary>
        /// True once Initialize has run after the runtime environment was set.
        /// </summary>
        public bool IsRuntimeEnvironmentApplied { get; private set; }

        /// <summary>
        /// Copies the device's session information into the buffer. A null buffer of size 0 asks
        /// for the size only.
        /// </summary>
        public int GetSessionInfo(string resourceName, byte[] json, ulong bufferSize, out ulong bufferSizeNeeded)
        {
            bufferSizeNeeded = 0;
            string sessionInformationFile = Path.Combine(_sessionInformationFolder, resourceName + ".json");
            if (string.IsNullOrEmpty(resourceName) || !File.Exists(sessionInformationFile))
            {
                return UnknownResourceErrorCode;
            }

            byte[] sessionInformation = Encoding.UTF8.GetBytes(File.ReadAllText(sessionInformationFile));
            bufferSizeNeeded = (ulong)sessionInformation.Length;
            if (json == null || bufferSize < bufferSizeNeeded)
            {
                return InsufficientBufferSizeErrorCode;
            }

            sessionInformation.CopyTo(json, 0);
            return 0;
        }

        /// <summary>
        /// Expands a channel list such as "Dev1/0-2,Dev2/1" into Dev1/0, Dev1/1, Dev1/2, Dev2/1; an
        /// entry without a device takes the device before it.
        /// </summary>
        public IEnumerable<string> ExpandChannels(string fullResourceName)
        {
            var channels = new List<string>();
            string deviceName = string.Empty;
            foreach (string entry in fullResourceName.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int separator = entry.IndexOf('/');
                deviceName = separator >= 0 ? entry.Substring(0, separator) : deviceName;
                string channelRange = entry.Substring(separator + 1);
                string[] bounds = channelRange.Split('-');
                if (bounds.Length == 2 && int.TryParse(bounds[0], out int first) && int.TryParse(bounds[1], out int last))
                {
                    channels.AddRange(Enumerable.Range(first, Math.Max(last - first + 1, 0)).Select(channel => $"{deviceName}/{channel}"));
                }
                else
                {
                    channels.Add($"{deviceName}/{channelRange}");
                }
            }

            return channels;
        }

        public int SetRuntimeEnvironment(string environment, string environmentVersion, string reserved1, string reserved2)
        {
            RuntimeEnvironment = environment;
            RuntimeEnvironmentVersion = environmentVersion;
            IsRuntimeEnvironmentApplied = false;
            return 0;
        }

        /// <summary>
        /// Applies the runtime environment set before. An empty resource name opens no session.
        /// </summary>
        public int Initialize(string resourceName, ushort idQuery, ushort resetDevice, out IntPtr instrumentHandle)
        {
            instrumentHandle = IntPtr.Zero;
            IsRuntimeEnvironmentApplied = RuntimeEnvironment != null;
            return 0;
        }
    }
}
