/*
 * Event arguments carrying one arbitrary payload object in the public Content field; null unless
 * supplied.
 */
using System;

namespace Tiles
{
    public class DragDropEventArgs : EventArgs
    {
        public object Content;

        public DragDropEventArgs()
            : base()
        {
        }

        public DragDropEventArgs(object content)
            : base()
        {
            Content = content;
        }
    }
}
