/*
 * An IStepLog that discards every step and error, with one shared instance for callers that need
 * no logging.
 */
using System;

namespace TelleNor.Core.Diagnostics
{
    public sealed class NullStepLog : IStepLog
    {
        public static readonly NullStepLog Instance = new NullStepLog();

        public void Step(string name, string detail = null) { }
        public void Error(string name, Exception exception) { }
    }
}
