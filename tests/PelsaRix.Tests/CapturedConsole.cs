/*
 * Swaps Console.Out for an in-memory writer from construction until Dispose, which puts the
 * earlier writer back, so a test can read what the code under test prints. The inner LineWriter
 * appends every character under a lock on its buffer, turns each newline into an entry in a list
 * of finished lines and pulses that lock. Its WaitUntil sleeps on the same lock, rechecking a
 * condition after each pulse until a deadline, and Line uses it to wait off the calling thread for
 * one particular line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix
{
    /// <summary>
    /// Console output captured while it is not disposed: the lines the stand-ins print.
    /// </summary>
    sealed class CapturedConsole : IDisposable
    {
        readonly LineWriter writer = new LineWriter();
        /// <summary>
        /// Read at construction, before SetOut replaces it, so Dispose restores whatever writer was
        /// in place.
        /// </summary>
        readonly TextWriter previous = Console.Out;

        public CapturedConsole()
        {
            Console.SetOut(writer);
        }

        public string Text => writer.Text;

        public string[] CompleteLines() => writer.CompleteLines();

        public bool WaitUntil(Func<bool> condition, TimeSpan timeout) => writer.WaitUntil(condition, timeout);

        /// <summary>
        /// The first line that starts with start and contains part, once printed.
        /// </summary>
        public async Task<string> Line(string start, string part = "")
        {
            string line = null;
            // The condition stores the match in line as a side effect, so the line found is the
            // one returned; with the default part, every line starting with start matches, since
            // any string contains the empty one.
            if (!await Task.Run(() => writer.WaitUntil(() => (line = writer.CompleteLines().FirstOrDefault(l => l.StartsWith(start, StringComparison.Ordinal) && l.Contains(part))) != null, TimeSpan.FromSeconds(15))))
            {
                throw new TimeoutException($"No line \"{start}...{part}\" was printed.");
            }
            return line;
        }

        public void Dispose()
        {
            Console.SetOut(previous);
        }

        sealed class LineWriter : TextWriter
        {
            readonly StringBuilder text = new StringBuilder();
            readonly System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            int lineStart;

            public override Encoding Encoding => Encoding.UTF8;

            public string Text
            {
                get { lock (text) return text.ToString(); }
            }

            public string[] CompleteLines()
            {
                lock (text) return lines.ToArray();
            }

            public override void Write(char value)
            {
                lock (text)
                {
                    text.Append(value);
                    if (value == '\n')
                    {
                        // TrimEnd drops the newline with any carriage return or trailing spaces
                        // before it, so "ok\r\n" is stored as "ok".
                        lines.Add(text.ToString(lineStart, text.Length - lineStart).TrimEnd());
                        lineStart = text.Length;
                        Monitor.PulseAll(text);
                    }
                }
            }

            public override void Write(string value)
            {
                foreach (var c in value ?? "")
                {
                    Write(c);
                }
            }

            public bool WaitUntil(Func<bool> condition, TimeSpan timeout)
            {
                var deadline = DateTime.UtcNow + timeout;
                lock (text)
                {
                    while (!condition())
                    {
                        var left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                        {
                            return false;
                        }
                        // Wait releases the lock until a pulse comes or the time left runs out;
                        // the loop then checks both the condition and the deadline again.
                        Monitor.Wait(text, left);
                    }
                    return true;
                }
            }
        }
    }
}
