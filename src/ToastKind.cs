namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// Visual kind of toast notification.
    /// </summary>
    public enum ToastKind { Success, Warning, Info, Error }
}
