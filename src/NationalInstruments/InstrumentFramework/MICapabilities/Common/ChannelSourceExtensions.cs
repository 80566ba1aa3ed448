namespace NationalInstruments.InstrumentFramework.MICapabilities.Common
{
    /// <summary>
    /// Splits a channel source "Device/Channel" at its first '/'.
    /// </summary>
    public static class ChannelSourceExtensions
    {
        private const char ChannelSourceSeparator = '/';

        /// <summary>
        /// "Dev1/0" and "Dev1" both give "Dev1".
        /// </summary>
        public static string GetDeviceNameFromChannelSource(this string channelSource)
        {
            int separatorIndex = channelSource.IndexOf(ChannelSourceSeparator);
            return separatorIndex < 0 ? channelSource : channelSource.Substring(0, separatorIndex);
        }

        /// <summary>
        /// "Dev1/0" gives "0"; a source without a channel, such as "Dev1", gives "".
        /// </summary>
        public static string GetChannelNameFromChannelSource(this string channelSource)
        {
            int separatorIndex = channelSource.IndexOf(ChannelSourceSeparator);
            return separatorIndex < 0 ? string.Empty : channelSource.Substring(separatorIndex + 1);
        }
    }
}
