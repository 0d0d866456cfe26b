using System;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class ScheduleTests
    {
        private static DateTime at(int month, int day, int hour = 0, int minute = 0)
        {
            return new DateTime(2030, month, day, hour, minute, 0);
        }

        [Fact]
        public void OneOffScheduleRunsOnceInsideTheWindowAndNotOutside()
        {
            var once = new Schedule { Type = ScheduleType.solo, Year = 2030, Month = 3, MonthDay = 15, FirstOccuranceMin = 600 };
            Assert.Equal(new[] { at(3, 15, 10) }, once.getRunTimes(at(3, 1), at(4, 1)));
            Assert.Empty(once.getRunTimes(at(4, 1), at(5, 1)));
            Assert.Empty(once.getRunTimes(at(2, 1), at(3, 1)));
        }

        [Fact]
        public void WeeklyScheduleRunsOnItsDaysWithinTheWindowWhateverTheTimeOfDay()
        {
            // Monday and Thursday at 01:30; 2030-01-07 is a Monday.
            var weekly = new Schedule { Type = ScheduleType.daily, FirstOccuranceMin = 90 };
            weekly.Days = new[] { false, true, false, false, true, false, false };
            Assert.Equal(new[] { at(1, 7, 1, 30), at(1, 10, 1, 30), at(1, 14, 1, 30), at(1, 17, 1, 30) },
                weekly.getRunTimes(at(1, 7), at(1, 21)));
        }

        [Fact]
        public void MonthlyScheduleRunsOnceAMonth()
        {
            var monthly = new Schedule { Type = ScheduleType.monthly, MonthDay = 15, FirstOccuranceMin = 60 };
            Assert.Equal(new[] { at(1, 15, 1), at(2, 15, 1), at(3, 15, 1) }, monthly.getRunTimes(at(1, 1), at(3, 20)));
            monthly.MonthDay = Schedule.LAST_DAY_OF_MONTH;
            Assert.Equal(new[] { at(1, 31, 1), at(2, 28, 1), at(3, 31, 1), at(4, 30, 1) }, monthly.getRunTimes(at(1, 1), at(5, 1)));
        }
    }
}
