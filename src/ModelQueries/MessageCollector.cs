/*
 * Gathers "name: message" lines and turns them into a single formatted error.
 */
using System.Collections.Generic;

namespace ModelQueries
{
    internal class MessageCollector
    {
        private readonly List<string> messages = [];
        private bool detailed = true;

        public int MessageCount => messages.Count;

        public void AddPair(string name, string msg)
        {
            messages.Add(name + ": " + msg);
        }

        public string Flush(ErrorMessages.ErrorCode err)
        {
            if (messages.Count == 0) return "";
            // All lines are joined with " / " into the pending error, which FormatError then
            // appends after the code's description.
            ErrorMessages.SetError(string.Join(" / ", messages));
            return ErrorMessages.FormatError(detailed ? err : ErrorMessages.ErrorCode.UpdateFailed);
        }
    }
}
