using Autodesk.Navisworks.Api;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// One Element ID found on one element (id = 0 means none was found).
    /// </summary>
    public sealed class FoundId
    {
        /// <summary>
        /// Zero means absent, so callers must not treat it as an element.
        /// </summary>
        public long Id;
        public string Name;
        public string SourceFile;
    }
}
