// Stands in for Navisworks: comments on saved items and their authors.
using System;
using System.Collections.ObjectModel;

namespace Autodesk.Navisworks.Api
{
    public enum CommentStatus { New, Active, Approved, Resolved }

    public class Assignee
    {
        public Assignee(string displayName) { DisplayName = displayName; }

        public string DisplayName { get; }
    }

    public class Comment
    {
        public Comment(string body, CommentStatus status, Assignee author)
        {
            Body = body;
            Status = status;
            Author = author;
            CreationDate = DateTime.Now;
        }

        public Comment(Comment other)
        {
            Body = other.Body;
            Status = other.Status;
            Author = other.Author;
            CreationDate = other.CreationDate;
        }

        public string Body { get; set; }
        public CommentStatus Status { get; set; }
        public Assignee Author { get; set; }
        public DateTime CreationDate { get; }
    }

    public class CommentCollection : Collection<Comment>
    {
    }
}
