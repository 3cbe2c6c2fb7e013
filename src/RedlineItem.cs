using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Autodesk.Navisworks.Api;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// One mark-up: its JSON node, its kind and its read-order number.
    /// </summary>
    public sealed class RedlineItem
    {
        internal Dictionary<string, object> Node;
        /// <summary>
        /// Compared as exact text: only "Line" and "Arrow" get endpoint grips.
        /// </summary>
        public string Kind;
        public int Index;

        /// <summary>
        /// The markup group the mark-up was put in, kept on its JSON node; null when it is in none.
        /// </summary>
        public string Group => Node != null && Node.TryGetValue("Group", out object g) ? g as string : null;
    }
}
