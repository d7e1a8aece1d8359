// Stand-ins for the Enterprise Library logging block and the maker's trace manager, which are not
// here. Log entries are handed on to System.Diagnostics.Trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    /// <summary>
    /// Writes log entries to the trace listeners.
    /// </summary>
    public class LogWriter
    {
        public void Write(object message)
        {
            Trace.WriteLine(message);
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    /// <summary>
    /// A container that hands out one shared instance per type.
    /// </summary>
    public class EnterpriseLibraryContainer
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public static EnterpriseLibraryContainer Current { get; } = new EnterpriseLibraryContainer();

        public T GetInstance<T>() where T : new()
        {
            lock (_instances)
            {
                if (!_instances.TryGetValue(typeof(T), out var instance))
                {
                    instance = new T();
                    _instances.Add(typeof(T), instance);
                }
                return (T)instance;
            }
        }
    }
}

namespace LANNOLOR.MapSuite.TaskRuns
{
    using Microsoft.Practices.EnterpriseLibrary.Logging;

    /// <summary>
    /// Writes the start and end of named traces to a log writer.
    /// </summary>
    public class TraceManager
    {
        public TraceManager(LogWriter logWriter)
        {
            LogWriter = logWriter;
        }

        public LogWriter LogWriter { get; }

        public IDisposable StartTrace(string operation)
        {
            return new Trace(LogWriter, operation);
        }

        private sealed class Trace : IDisposable
        {
            private readonly LogWriter _writer;
            private readonly string _operation;
            private readonly Stopwatch _watch = Stopwatch.StartNew();

            public Trace(LogWriter writer, string operation)
            {
                _writer = writer;
                _operation = operation;
                _writer.Write($"Start trace: {operation}");
            }

            public void Dispose()
            {
                _writer.Write($"End trace: {_operation} ({_watch.ElapsedMilliseconds} ms)");
            }
        }
    }
}
