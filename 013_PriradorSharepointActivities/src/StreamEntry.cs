/*
 * Pairs a stream with a text label; the constructor only stores both values.
 */
using System.IO;

namespace Prirador.Sharepoint.Activities
{
    internal struct StreamEntry
    {
        public Stream Data;
        public string Label;

        public StreamEntry(Stream data, string label)
        {
            this.Data = data;
            Label = label;
        }
    }
}
