/*
 * Holds one date's row of start and end data: actual and expected start, end and duration values,
 * plus whether the day is a weekend or a work-free day.
 */
using System;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd
{
    public class StartEndDetailsItemViewModel
    {
        public DateTime Date { get; set; }

        public WorkFreeDayModel? WorkFreeDay { get; set; }

        /// <summary>
        /// Computed, not stored: the day counts as work-free exactly when WorkFreeDay is set, so
        /// setting it to null clears the flag.
        /// </summary>
        public bool IsWorkFreeDay => WorkFreeDay != null;

        public bool IsWeekend { get; set; }

        public int? StartTime { get; set; } 
    
        public int? EndTime { get; set; }

        public int? AverageActiveTime { get; set; }

        public int? Duration { get; set; }

        public int? ExpectedDuration { get; set; }

        public int? DurationDiff { get; set; }
        
        public int? ExpectedStartTime { get; set; }

        public int? ExpectedEndTime { get; set; }
    }
}
