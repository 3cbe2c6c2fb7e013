/*
 * Plain data holders: a found element ID with its name and source file, and a toast message.
 */
namespace FENTAREN.Navisworks.ElementIdGrabber
{
    public sealed class FoundId
    {
        public long Id;
        public string Name;
        public string SourceFile;
    }

    public sealed class ToastMessage
    {
        public string Line1;
        public string Line2;
        public ToastKind Kind;
    }
}
