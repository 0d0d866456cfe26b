/*
 * Describes when a job runs and computes its run times. A daily schedule runs on the weekdays
 * marked in Days, at FirstOccuranceMin minutes after midnight, optionally repeated Occurances
 * times Period minutes apart. A monthly one runs on MonthDay, and a solo one runs once on the date
 * in Year, Month and MonthDay. getRunTimes calls getNextRunTime repeatedly to list the runs inside
 * a window. ActiveState packs two flags: its 1 bit marks active and its 2 bit marks offsite.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace NimbusCommon
{
    public class Schedule
    {
        /// <summary>
        /// The only MonthDay above 31 that the setter's assertion accepts.
        /// </summary>
        public const uint LAST_DAY_OF_MONTH = 32;

        private ScheduleType type;
        private JobType jobType;
        private String scheduleId = "-1";
        private String name = "";
        private String targetPath = "";
        private String jobOptions = "";
        private String restoreOptions = "";
        private int occurances = 0;
        private int firstOccuranceMin = 0;
        private int period = 0;
        /// <summary>
        /// Indexed by DayOfWeek cast to int, so 0 is Sunday and 6 is Saturday.
        /// </summary>
        private bool[] days = new bool[7];
        private uint monthDay = 0;
        private uint month = 0;
        private uint year = 0;
        private int virtType = 2;
        private int runBase = 1;
        private List<int> extensions = new List<int>();
        private List<JobVmDetail> vms = new List<JobVmDetail>();
        private String restorePath = "";
        private int activeState = 1;

        /********
         * ctor *
         * ******/
        public Schedule()
        {
        }

        /***********
         * getters *
         **********/
        public List<DateTime> getRunTimes(DateTime start, DateTime end)
        {
            DateTime iter = start;
            List<DateTime> list = new List<DateTime>();
            while (iter < end)
            {
                DateTime next = getNextRunTime(iter);
                // end is exclusive: a run exactly at end stops the list.
                if (next >= end)
                    break;
                // A one-off schedule runs once, at its fixed time, when that falls in the window.
                if (Type == ScheduleType.solo)
                {
                    if (next >= start)
                        list.Add(next);
                    break;
                }
                list.Add(next);

                // Jumping 1439 minutes lands one minute before the same clock time tomorrow. A run
                // at that time is still found, because today's first run is returned only while
                // the minute of day is strictly below FirstOccuranceMin. Example: daily at minute
                // 60 from Monday 00:00 gives Monday 01:00, then iter Tuesday 00:59, then Tuesday
                // 01:00. A full 1440 would skip Tuesday.
                if (next.Date == iter.Date)
                    iter = next.AddMinutes(1439);
                else
                    iter = next;
                
            }
            return list;
        }

        public DateTime getNextRunTime() { return getNextRunTime(DateTime.Now);}

        public DateTime getNextRunTime(DateTime now)
        {
            int day = ((int)now.DayOfWeek);
            int year, month, monthDay;
            year = now.Year;
            month = now.Month;
            monthDay = now.Day;
            DateTime date = new DateTime(year, month, monthDay);
            
            if (Type == ScheduleType.solo)
            {
                // Year, Month and MonthDay must form a valid date, or the DateTime constructor
                // throws ArgumentOutOfRangeException; that includes all three left at zero. now is
                // ignored for solo schedules.
                date = new DateTime((int)this.year, (int)this.month, (int)this.MonthDay);
                date = date.AddMinutes(FirstOccuranceMin);
            }
            else if (Type == ScheduleType.daily)
            {
                //The idea here is this:
                //If it runs today, and it's before now, then it will run next
                //if it runs today, and it has run today, it runs next occurance
                //else it uses nextDay

                if (days[day])
                {
                    //its going to run today
                    int nowMin = now.Hour * 60 + now.Minute;
                    if (nowMin < FirstOccuranceMin)
                    {
                        //its going to run today before now
                        date = date.AddMinutes(FirstOccuranceMin);
                    }
                    else if (Occurances > 0 &&
                        FirstOccuranceMin < nowMin && nowMin < (FirstOccuranceMin + Period * Occurances))
                    {
                        //its occurance_times into runs now,
                        //calculate which number occurance is coming up. 

                        int nextOccurance = (FirstOccuranceMin + Period * Occurances) - nowMin;
                        // Example: FirstOccuranceMin 480, Period 60, Occurances 3, nowMin 570. The
                        // window ends at 660 and 90 minutes remain; 90 / 60 = 1 by integer
                        // division and 3 - 1 = 2, so the run is at 480 + 120 = 600. The range test
                        // above keeps a Period of 0 from reaching this division.
                        int nextOccuranceNum = nextOccurance / Period;
                        nextOccuranceNum = Occurances - nextOccuranceNum;
                        date = date.AddMinutes(FirstOccuranceMin + (nextOccuranceNum * Period));
                    }
                    else
                    {
                        // This branch covers now exactly at FirstOccuranceMin or past the day's
                        // repeats. Today is a run day, so getNextDay at worst comes round to
                        // today's weekday and returns 7, never -1.
                        int nextDay = getNextDay(day);
                        if (nextDay == -1)
                            throw new Exception("Invalid Next Day");
                        date = date.AddMinutes(FirstOccuranceMin);
                        date = date.AddDays(nextDay);
                    }

                }
                else
                {
                    // Today is not a run day, and -1 here means no entry in Days is true.
                    int nextDay = getNextDay(day);
                    if (nextDay == -1)
                        throw new Exception("Invalid Next Day");
                    if (FirstOccuranceMin > 0)
                        date = date.AddMinutes(FirstOccuranceMin);
                    date = date.AddDays(nextDay);
                }
            }
            else //monthly
            {
                // Uses the current year and month with the stored day; a day past the month's end,
                // including LAST_DAY_OF_MONTH, runs on the month's last day.
                date = new DateTime(year, month, Math.Min((int)MonthDay, DateTime.DaysInMonth(year, month)));
                date = date.AddMinutes(FirstOccuranceMin);

                // Once now reaches this month's run, the next month is used. AddMonths keeps or
                // shortens the day, so the day is reset to MonthDay clamped to the new month.
                // Example: MonthDay 31 from a 30-day month into a 31-day month gives day 30, and
                // 31 - 30 adds one day.
                if (now >= date)
                {
                    date = date.AddMonths(1);
                    date = date.AddDays(Math.Min((int)MonthDay, DateTime.DaysInMonth(date.Year, date.Month)) - date.Day);
                }
            }

            return date;
        }

        /// <summary>
        /// Walks forward from the day after fromWeekday, wrapping from 6 to 0, and returns how many
        /// days ahead the first true entry lies, from 1 to 7. It returns -1 if none is true.
        /// Example: fromWeekday 5 with only index 1 set checks 6, 0 and 1, and returns 3.
        /// </summary>
        private int getNextDay(int fromWeekday)
        {
            int i = fromWeekday + 1;
            int count = 1;

            while (true)
            {
                if (i > 6)
                    i = 0;
                if (days[i])
                    break;
                else
                {
                    i++;
                    count++;
                    if (count > 7)
                        return -1;
                    continue;
                }
            }

            return count;
        }

        /** PROPERITES */
        public int ActiveState
        {
            get { return activeState; }
            set { activeState = value; }
        }

        public bool IsActive
        {
            get { return (activeState & 1) != 0; }
            set
            {
                // Each flag setter flips its bit with XOR only when the value changes, so the
                // other bits of activeState are kept.
                if (IsActive != value)
                    activeState = activeState ^ 1;
            }
        }

        public bool IsOffsite
        {
            get { return (activeState & 2) != 0; }
            set
            {
                if (IsOffsite != value)
                    activeState = activeState ^ 2;
            }
        }

        public JobType JobType
        {
            get { return jobType; }
            set { jobType = value; }
        }

        public String RestoreOptions
        {
            get { return restoreOptions; }
            set { restoreOptions = value;}
        }

        public String JobOptions
        {
            get { return jobOptions; }
            set { jobOptions = value; }
        }

        public int RunBase
        {
            get { return runBase; }
            set { runBase = value; }
        }

        public List<int> Extensions
        {
            get { return extensions; }
            set { extensions = value; }
        }

        public ScheduleType Type
        {
            get { return type; }
            set { type = value; }
        }

        public int VirtType
        {
            get { return virtType; }
            set { virtType = value; }
        }

        public String TargetPath
        {
            get { return targetPath; }
            set { targetPath = value; }
        }

        public int Occurances
        {
            get { return occurances; }
            set { occurances = value; }
        }

        public String ScheduleId
        {
            get { return scheduleId; }
            set { scheduleId = value; }
        }

        public int FirstOccuranceMin
        {
            get { return firstOccuranceMin; }
            set { firstOccuranceMin = value; }
        }

        public int Period
        {
            get { return period; }
            set { period = value; }
        }

        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Arrays are references, so assigning this to Days shares it. Changing an element through
        /// one schedule changes it for every holder.
        /// </summary>
        public static bool[] ALL_DAYS = { true, true, true, true, true, true, true };

        public bool[] Days
        {
            get { return days; }
            // Debug.Assert runs only in debug builds. getNextRunTime indexes the array with 0 to
            // 6, so it needs at least seven entries.
            set { Debug.Assert(type == ScheduleType.daily, "Cannot set days of non-daily schedule"); days = value; }
        }

        public uint MonthDay
        {
            get { return monthDay; }
            set
            {
                Debug.Assert(value <= 31 || value == LAST_DAY_OF_MONTH, "Monthly job cannot run on a date greater than the 31th");
                monthDay = value;
            }
        }

        public uint Month
        {
            get { return month; }
            set { month = value; }
        }

        public uint Year
        {
            get { return year; }
            set { year = value; }
        }

        public bool Equals(Schedule other)
        {
            // Schedules match by Name alone, compared ordinally and case-sensitively. A null Name
            // on this instance throws here and in GetHashCode.
            if (other == null)
                return false;
            else
                return Name.Equals(other.Name);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public List<JobVmDetail> Vms
        {
            get { return vms; }
            set { vms = value; }
        }

        public String RestorePath
        {
            get { return restorePath; }
            set { restorePath = value; }
        }
        
    }
}
