/*
 * Reads content by path: existence checks, text reads, folder listings filtered by extension, and
 * an origin string for each path.
 */
using System.Collections.Generic;

namespace CyleMex.Scripting
{
    public interface IContentSource
    {
        string Label { get; }
        bool Exists(string path);
        string ReadText(string path);
        IEnumerable<string> List(string folder, string ext, bool recursive);
        string OriginOf(string path);
    }
}
