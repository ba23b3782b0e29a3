/*
 * Contract through which external command-line arguments reach a single-instance handler, which
 * reports a bool result.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace SimpleInstance
{
    [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures", Justification = "I understand what I'm doing.")]
    public interface ISingleInstanceHandler
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
