/*
 * Event data for a trace entry, made of a message, an integer log level and a category, all set by
 * the constructor even though the setters stay public.
 */
using System;

namespace Torvarix.Crm.BingMapsInterface.PlugIn.Types
{
    public class TracingEventArgs : EventArgs
    {
        public string Message { get; set; }

        public int LogLevel { get; set; }

        public TracingCategories Categorie { get; set; }

        public TracingEventArgs(string message, int logLevel, TracingCategories categorie)
        {
            Message = message;
            LogLevel = logLevel;
            Categorie = categorie;
        }
    }
}
