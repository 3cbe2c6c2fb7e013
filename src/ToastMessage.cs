/*
 * Holds the two text lines and the kind of one toast notification, as Run fills them when a
 * command fails.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Autodesk.Navisworks.Api;
using Forms = System.Windows.Forms;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    public sealed class ToastMessage
    {
        public string Line1;
        public string Line2;
        public ToastKind Kind;
    }
}
