/*
 * Event data that carries a message text and a flag marking it as debug output, both set once in
 * the constructor.
 */
using System;

namespace MSAmanda.Utils
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message, bool isDebug)
        {
            Message = message;
            IsDebug = isDebug;
        }

        public string Message
        {
            get;
        }

        public bool IsDebug
        {
            get;
        }
    }
}
