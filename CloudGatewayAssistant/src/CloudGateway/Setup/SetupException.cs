/*
 * Exception that carries a separate Title next to its message, so a caller can show a caption and
 * a text. ToString yields "Title: Message".
 */
using System;

namespace CloudGateway.Setup
{
    public class SetupException : Exception
    {
        public string Title { get; }

        public SetupException(string title, string message) : base(message)
        {
            Title = title;
        }

        public SetupException(string title, string message, Exception innerException) : base(message, innerException)
        {
            Title = title;
        }

        public override string ToString()
        {
            return $"{Title}: {Message}";
        }
    }
}
