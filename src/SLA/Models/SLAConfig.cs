/*
 * App settings saved globally, holding the timer job's schedule.
 */
using Countersoft.Gemini.Infrastructure.TimerJobs;

namespace SLA.Models
{
    public class SLAConfig
    {
        public TimerJobSchedule Schedule { get; set; }
    }
}
