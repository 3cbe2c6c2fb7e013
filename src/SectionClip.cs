using Autodesk.Navisworks.Api;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// The section of a viewpoint: its clip plane set, read and written back whole. The set read
    /// may be read-only; the caller edits a copy and hands it to Set.
    /// </summary>
    internal static class SectionClip
    {
        internal static ClipPlaneSet Get(Viewpoint vp) => vp.ClipPlanes;

        internal static void Set(Viewpoint vp, ClipPlaneSet set) => vp.ClipPlanes = set;
    }
}
