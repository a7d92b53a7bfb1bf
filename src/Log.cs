using System.IO;
namespace zenroTia.Common.Utilities
{
    public static class Log
    {
        /// <summary>The file that Info writes to.</summary>
        public static string LogFile { get; set; }

        /// <summary>Writes the message to LogFile, after its content when append is true, else in its place.</summary>
        public static void Info(string message, bool append)
        {
            if (append)
            {
                File.AppendAllText(LogFile, message);
            }
            else
            {
                File.WriteAllText(LogFile, message);
            }
        }
    }
}
