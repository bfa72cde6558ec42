/*
 * Declares two Boolean-returning processing entry points; the second takes an optional effective
 * date.
 */
using System;

namespace DWJobs.DataSourceLoader
{
    public interface IProcessFeed
    {
        Boolean Process();
        Boolean ProcessEffectiveDate(Nullable<DateTime> effDate);
    }
}
