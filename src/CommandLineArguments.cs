using System;
using System.Globalization;
using System.Reflection;
namespace zenroTia.Common.Utilities
{
    /// <summary>
    /// Reads "-Name value" pairs from the command line. A name is one of the property names below,
    /// in any case; a value that does not parse as its property's type throws.
    /// </summary>
    public class CommandLineArguments
    {
        public string OutEventFilePath { get; private set; }
        public int TraceTimeout { get; private set; } = 60;
        public double IOWaitTimeInSeconds { get; private set; }
        public int MinFileIOSizeInBytes { get; private set; }
        public int MinDiskIOSizeInBytes { get; private set; }

        public CommandLineArguments(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                PropertyInfo property = GetType().GetProperty(args[i].TrimStart('-'),
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                property?.SetValue(this, Convert.ChangeType(args[i + 1], property.PropertyType, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>True when any of the values is null or empty.</summary>
        public bool ArgsMissing(string[] values)
        {
            return Array.Exists(values, string.IsNullOrEmpty);
        }
    }
}
