using System;
using Autodesk.Navisworks.Api;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// Comment helpers kept in one place, checked against the Navisworks release
    /// named in <see cref="Year"/>.
    /// </summary>
    internal static class NavisRelease
    {
        /// <summary>
        /// The Navisworks release these helpers are checked against.
        /// </summary>
        public const string Year = "2027";

        /// <summary>An author name that tolerates an unnamed one.</summary>
        public static string AuthorName(Comment c)
        {
            // A comment with no author gives an empty name, never null.
            return c.Author?.DisplayName ?? "";
        }

        /// <summary>
        /// A comment whose author is the operating-system user.
        /// </summary>
        public static Comment NewComment(string body, CommentStatus status)
        {
            // The author is the Windows login name of the current process.
            return new Comment(body, status, new Assignee(Environment.UserName));
        }
    }
}
