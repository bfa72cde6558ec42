/*
 * A feed processor that gets a date range from the base class and expands it into one entry per
 * calendar day. It passes the list to the base ProcessEffectiveDates, and its per-date step does
 * no work and reports success.
 */
using System;
using System.Diagnostics;
using DWJobs.Common;
using System.Collections.Generic;
using log4net;

namespace DWJobs.DataSourceLoader
{
    class SourceLoaderTaskExecutor:ProcessFeed
    {

        public SourceLoaderTaskExecutor(TableLoadAction tableLoadAction, StagingDatabase db, ILog log):base(tableLoadAction, db, log)
        {
         
        }

        public override bool Process() 
        {
            DateTime dateStart;
            DateTime dateEnd;
            if (GetStartEndDatesToProcess(out dateStart, out dateEnd))
            {
             
                List<DateTime?> processingEffectiveDates = new List<DateTime?>();
                // Compares dates only, so both end days are included whatever their times: 1 Mar
                // 18:00 to 3 Mar 00:00 gives three entries, each at 18:00.
                for (DateTime effectiveDate = dateStart; effectiveDate.Date <= dateEnd.Date; effectiveDate = effectiveDate.AddDays(1))
                {
                    processingEffectiveDates.Add(effectiveDate);
                }

                return ProcessEffectiveDates(processingEffectiveDates);
            }
            else
                return ProcessEffectiveDates(null); 
        }
        public override bool ProcessEffectiveDate(DateTime?  effDate)
        {
            return true;
        }
    }
}
