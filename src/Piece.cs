namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// Identifies one of the three pieces of information that can be copied.
    /// </summary>
    public enum Piece { ElementId, Section, Views }
}
