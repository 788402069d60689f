/*
 * Builds an IComparer from filter text plus optional extra arguments.
 */
using System.Collections.Generic;

namespace Calmelia.CanSnifferModel
{
    public interface IComparerFactory
    {
        IComparer CreateComparer(string filterForm, params object[] additionalInfo);
    }
}
