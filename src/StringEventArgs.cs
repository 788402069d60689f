//****************************************************************************
//
//  File Name:       StringEventArgs.cs
//  Class/Namespace: StringEventArgs / Calmelia.CanSnifferModel
//
//****************************************************************************
//
//  Description:
//      EventArgs with information about string
//
//****************************************************************************

using System;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Carries a piece of text through an event; the text is fixed at construction.
    /// TextToSoftwareFiltersManagerConverter.OnUpdate takes it and hands it to Update.
    /// </summary>
    public class StringEventArgs : EventArgs
    {
        public string Text { get; private set; }

        public StringEventArgs(string text)
        {
            Text = text;
        }
    }
}
