//****************************************************************************
//
//  File Name:       FilterEventArgs.cs
//  Class/Namespace: FilterEventArgs / Calmelia.CanSnifferModel
//
//****************************************************************************
//
//  Description:
//      EventArgs for filter events.
//
//****************************************************************************

using System;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Carries the filter that FilterAdded or FilterRemoved refers to. Only the constructor can set
    /// it, so every handler sees the same reference.
    /// </summary>
    public class FilterEventArgs : EventArgs
    {
        public Filter Filter { get; private set; }

        public FilterEventArgs(Filter filter)
        {
            this.Filter = filter;
        }
    }
}
