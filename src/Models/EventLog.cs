/*
 * One event-log row as auto-properties: EventId takes the LanlafenEventLogType enum, and the
 * event's date and time are two separate DateTime fields.
 */
using BaseServices.Enums;

namespace BaseServices.Models
{
    /// <summary>One row of the system database's event log.</summary>
    public class EventLog
    {
        public int UserId { get; set; }
        public int WSId { get; set; }
        public int SubSystem { get; set; }
        public int FormId { get; set; }
        public int ObjId { get; set; }
        public string ObjNo { get; set; }
        public LanlafenEventLogType EventId { get; set; }
        public string EDesc { get; set; }
        public DateTime EventDate { get; set; }
        public DateTime EventTime { get; set; }
        public int LVal { get; set; }
        public double DVal { get; set; }
    }
}
