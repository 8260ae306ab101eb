using System;

namespace TelleNor.Core.Diagnostics
{
    /// <summary>
    /// Step log of one run: name is a dotted event id such as "setup_store.save", detail free text.
    /// </summary>
    public interface IStepLog
    {
        void Step(string name, string? detail = null);
        void Error(string name, Exception exception);
    }
}
