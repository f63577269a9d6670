using Newtonsoft.Json;

namespace CyleMex.Scripting
{
    /// <summary>
    /// Fields every content file carries.
    /// </summary>
    public class BaseJson
    {
        // Set from the file name; not a JSON field. Identity is the file's id —
        // nothing else defines it, and a duplicate id within a folder is a load error.
        [JsonIgnore] public string id;
        /// <summary>
        /// Set by the loader to the file path followed by its source origin in parentheses; not a
        /// JSON field.
        /// </summary>
        [JsonIgnore] public string path;
    }
}
