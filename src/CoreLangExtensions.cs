/*
 * Small language helpers used across the program: formatting, the program's log file, repeating
 * an action, escaping a form value, running work on a background thread and adding unique items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace BrireNex
{
    public static class CoreLangExtensions
    {
        static readonly object logLock = new object();

        /// <summary>
        /// The program's log file, beside the program.
        /// </summary>
        public static string LogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalriLix.log");

        public static string FormatFor(this string fmt, params object[] a)
        {
            return (a == null || a.Length == 0) ? fmt : string.Format(fmt, a);
        }

        /// <summary>
        /// Formats the message like FormatFor and appends it, time-stamped, to the log file.
        /// </summary>
        public static void ToLog(this string fmt, params object[] a)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + fmt.FormatFor(a);
            try
            {
                lock (logLock)
                {
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // the log must never break the caller
            }
        }

        public static void Times(this int count, Action<int> action)
        {
            for (int i = 0; i < count; i++)
                action(i);
        }

        /// <summary>
        /// Escapes a value for an application/x-www-form-urlencoded body.
        /// </summary>
        public static string ToEscapeSequence(this string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>
        /// Runs the worker with the data on a background thread.
        /// </summary>
        public static void PushToThread(this object data, Action<object> worker)
        {
            Thread thread = new Thread(new ParameterizedThreadStart(worker));
            thread.IsBackground = true;
            thread.Start(data);
        }

        public static void InsertUnique<T>(this ObservableCollection<T> collection, T item)
        {
            if (!collection.Contains(item))
                collection.Add(item);
        }

        public static void InsertUniqueRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
                collection.InsertUnique(item);
        }

        public static void IfNotNullOrEmpty<T>(this IEnumerable<T> items, Action action)
        {
            if (items != null && items.Any())
                action();
        }
    }
}
