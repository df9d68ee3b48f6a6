/*
 * Writes error and warning console entries to standard output as one JSON object with type and
 * message per completed line, and drops every other entry type. A lock guards the buffer shared
 * across calls.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _syncRoot = new object();
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                if (entryType != ConsoleWriterEntryType.Error && entryType != ConsoleWriterEntryType.Warning)
                    return;

                // Partial entries build up here: Error "a" with None, then Error "b" with Line,
                // prints {"type":"Error","message":"ab"}, and the type comes from the last call.
                _continueOutputBuffer.Append(entry);

                switch (lineEnding)
                {
                    case ConsoleLineEnding.Line:
                        Console.WriteLine(JsonConvert.SerializeObject(new { type = entryType.ToString(), message = _continueOutputBuffer.ToString() }));
                        _continueOutputBuffer.Clear();
                        break;
                    case ConsoleLineEnding.None:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
