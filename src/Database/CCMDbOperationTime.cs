/*
 * Holds one operation-time entry of a queue (a weekday with a start and an end time) and copies it
 * to and from EfCallCenterOperationTimes. The entity's int DayOfWeek is cast to and from
 * ATScheduledDaysOfWeek. Its nullable times become DateTime.MinValue here and go back to null in
 * Refresh.
 */
using System;

using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.ScheduleCollection.Public;


namespace CALBEREL.Atlas.TeamDesk.Database
{
    /////////////////////////////////////////////////////////////////////////////////////////////////////// 

    [Serializable]
    internal class CCMDbOperationTime
    {
        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public Guid ID { get; private set; }

        public Guid QueueID { get; set; }

        public ATScheduledDaysOfWeek DayOfWeek { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public string Extensions
        {
            get => m_extensions;
            set => m_extensions = value ?? "";
        }
        private string m_extensions = "";

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public CCMDbOperationTime(Guid a_ID, Guid a_queueID)
        {
            ID = a_ID;
            QueueID = a_queueID;
            DayOfWeek = ATScheduledDaysOfWeek.Monday;
            // DateTime.Now gives local time with Kind Local, so a new entry starts and ends at the
            // same moment, its creation time.
            DateTime start = DateTime.Now;
            StartTime = start;
            EndTime = start;
            Extensions = "";
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        internal CCMDbOperationTime(EfCallCenterOperationTimes a_src)
        {
            if (a_src == null)
            {
                throw new ArgumentNullException("a_src");
            }

            ID = a_src.OperationTimesId;
            QueueID = a_src.QueueId;
            // The cast does not check the value, so an int with no matching enum member is kept as
            // is.
            DayOfWeek = (ATScheduledDaysOfWeek)a_src.DayOfWeek;

            // Null becomes MinValue, and Refresh maps MinValue back to null, so a null column
            // survives a round trip.
            if (!a_src.StartTime.HasValue)
            {
                StartTime = DateTime.MinValue;
            }
            else
            {
                StartTime = a_src.StartTime.Value;
            }
            if (!a_src.EndTime.HasValue)
            {
                EndTime = DateTime.MinValue;
            }
            else
            {
                EndTime = a_src.EndTime.Value;
            }

            Extensions = a_src.Extensions;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public EfCallCenterOperationTimes Convert()
        {
            var target = new EfCallCenterOperationTimes();
            // The full copy also writes OperationTimesId, which a plain Refresh leaves unchanged
            // on an existing row.
            Refresh(target, true);
            return target;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public void Refresh(EfCallCenterOperationTimes a_target, bool a_fullCopy = false)
        {
            if (a_target == null)
            {
                throw new ArgumentNullException("a_target");
            }
            if (a_fullCopy)
            {
                a_target.OperationTimesId = ID;
            }
            a_target.QueueId = QueueID;
            a_target.DayOfWeek = (int)DayOfWeek;

            // The plain values are written first; the null checks below must follow these lines to
            // take effect.
            a_target.StartTime = StartTime;
            a_target.EndTime = EndTime;

            // min has the ticks of DateTime.MinValue and Kind Utc. CompareTo ignores Kind, so a
            // MinValue of any Kind is written as null, while any later time is written unchanged.
            DateTime min = new DateTime(DateTime.MinValue.Year, DateTime.MinValue.Month, DateTime.MinValue.Day, DateTime.MinValue.Hour, DateTime.MinValue.Minute, 0, DateTimeKind.Utc);
            if (EndTime.CompareTo(min) == 0)
            {
                a_target.EndTime = null;
            }
            if (StartTime.CompareTo(min) == 0)
            {
                a_target.StartTime = null;
            }

            a_target.Extensions = Extensions;
        }

    } // class 

} // namespace 
