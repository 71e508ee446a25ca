using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EvteZo.Tests
{
    internal static class TestSupport
    {
        public static IEnumerable<T> FindControls<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T match)
                {
                    yield return match;
                }

                foreach (T nested in FindControls<T>(child))
                {
                    yield return nested;
                }
            }
        }

        public static Button FindButton(Control parent, string text)
        {
            return FindControls<Button>(parent).First(button => button.Text == text);
        }

        /// <summary>
        /// Calls a member of the program the way its own code does: on the object given, or a
        /// static one when the target is a Type. The lookup failing is an assertion failure, so
        /// it never passes for an exception a test expects from the method itself, which is
        /// rethrown as it was thrown.
        /// </summary>
        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo method = Assert.Single(type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public),
                m => m.Name == name && m.GetParameters().Length == args.Length);
            try
            {
                return method.Invoke(method.IsStatic ? null : target, args);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>
        /// The length of the stand-ins' call log (see stubs/README.md), which a test notes before
        /// it acts so that it reads only the calls made since.
        /// </summary>
        public static long StubLogLength()
        {
            string log = StubLogPath();
            return File.Exists(log) ? new FileInfo(log).Length : 0;
        }

        /// <summary>The stand-ins' calls since the given length of their log (0: all); empty before anything ran.</summary>
        public static string StubLogSince(long offset)
        {
            string log = StubLogPath();
            if (!File.Exists(log))
            {
                return string.Empty;
            }

            // The stand-ins append while a test reads, so the log is opened for shared writing.
            using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>The same calls, one a line.</summary>
        public static List<string> StubLogLinesSince(long offset)
        {
            List<string> lines = new List<string>();
            using (StringReader reader = new StringReader(StubLogSince(offset)))
            {
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    lines.Add(line);
                }
            }

            return lines;
        }

        /// <summary>
        /// Pumps the message loop, as the running program would, until the condition holds or the
        /// time is up; tells whether the condition came true.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, TimeSpan timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > timeout)
                {
                    return false;
                }

                Application.DoEvents();
                Thread.Sleep(20);
            }

            return true;
        }

        private static string StubLogPath()
        {
            string log = Environment.GetEnvironmentVariable("EVTEZO_STUB_LOG");
            Assert.False(string.IsNullOrEmpty(log), "EVTEZO_STUB_LOG is not set; run through tests/run.sh.");
            return log;
        }
    }
}
