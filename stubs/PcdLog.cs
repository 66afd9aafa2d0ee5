// Stand-in for the maker's shared library pcd.interfaces, which can't be had here.
// Each line goes to standard error with its level and the logger's name.
using System;

namespace pcd.interfaces
{
    public sealed class PcdLog
    {
        private readonly string name;

        private PcdLog(string name)
        {
            this.name = name;
        }

        public static PcdLog GetLogger(Type type)
        {
            return new PcdLog(type.FullName);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            Write("ERROR", string.Format(format, args));
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        private void Write(string level, string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {name}: {message}");
        }
    }
}
