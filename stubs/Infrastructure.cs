// Stand-ins for the host application's infrastructure services (log view and undo buffer).
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LANNOLOR.Amelia.Infrastructure.Interface
{
    public interface ILogService
    {
        void AddToView(string message, TraceEventType eventType);
    }

    public interface IAmlUndoRedoManager
    {
        void ClearUndoRedoBuffer();
    }

    /// <summary>
    /// Keeps the messages of the log view.
    /// </summary>
    public class LogService : ILogService
    {
        public LogService()
        {
            Messages = new List<string>();
        }

        public List<string> Messages { get; private set; }

        public void AddToView(string message, TraceEventType eventType)
        {
            Messages.Add(string.Format("{0}: {1}", eventType, message));
        }
    }

    /// <summary>
    /// Counts how often the undo buffer was cleared.
    /// </summary>
    public class UndoRedoManager : IAmlUndoRedoManager
    {
        public int ClearCount { get; private set; }

        public void ClearUndoRedoBuffer()
        {
            ClearCount++;
        }
    }
}
