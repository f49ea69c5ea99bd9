// Stand-in for the payment transaction engine: the events a host driver raises to the engine.
using System;

namespace TELNOVO.PaymentTransactionEngine
{
    public class EventLogArgs : EventArgs
    {
        public enum Level
        {
            Error,
            Diag,
            Full
        }

        public EventLogArgs(Level level, string text, bool isError)
        {
            LogLevel = level;
            Text = text;
            IsError = isError;
        }

        public Level LogLevel { get; private set; }
        public string Text { get; private set; }
        public bool IsError { get; private set; }
    }

    public class TraceEventArgs : EventArgs
    {
        public enum Mode
        {
            Diag,
            Data,
            DiagData,
            Error
        }

        public TraceEventArgs(Mode mode, string text)
        {
            TraceMode = mode;
            Text = text;
        }

        public Mode TraceMode { get; private set; }
        public string Text { get; private set; }
    }

    public class PrinterEventArgs : EventArgs
    {
        public PrinterEventArgs(PrinterBase.PrinterEventType eventType, string html)
        {
            EventType = eventType;
            Html = html;
        }

        public PrinterBase.PrinterEventType EventType { get; private set; }
        public string Html { get; private set; }
    }

    /// <summary>
    /// A question the driver asks the engine's user; the handler sets the answer.
    /// </summary>
    public class HostDriverCallbackEventArgs : EventArgs
    {
        public HostDriverCallbackEventArgs(string question)
        {
            Question = question;
        }

        public string Question { get; private set; }
        public bool Answer { get; set; }
    }

    public enum AcquirerSslType
    {
        BasicSsl
    }
}
