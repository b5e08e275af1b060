using System;
using System.Collections.Generic;
using Xunit;

namespace TorraRel.Tests
{
    public class CalTests
    {
        [Fact]
        public void TsvRoundTripKeepsEveryFieldAndSkipsABadLine()
        {
            CalEvent e = new CalEvent
            {
                Id = 7, StartUtc = new DateTime(2027, 1, 10, 20, 0, 0, DateTimeKind.Utc).Ticks, Minutes = 90, Kind = Kind.Event,
                Title = "Raid\tnight\\", Place = "Hall\nnorth", By = "Ann", ByHost = "steam_1",
            };
            string tsv = Cal.ToTsv(new List<CalEvent> { e });
            List<string> warnings = new List<string>();
            List<CalEvent> back = Cal.FromTsv("x\tnot\ta line\n" + tsv, warnings);
            CalEvent r = Assert.Single(back);
            Assert.Equal(new object[] { 7, e.StartUtc, 90, Kind.Event, e.Title, e.Place, "Ann", "steam_1" },
                new object[] { r.Id, r.StartUtc, r.Minutes, r.Kind, r.Title, r.Place, r.By, r.ByHost });
            Assert.Contains("line 1", Assert.Single(warnings));
        }

        [Fact]
        public void DefaultHolidaysParseWholeAndWrapTheYearsEnd()
        {
            List<string> warnings = new List<string>();
            List<Holiday> list = Cal.ParseHolidays("12-21..12-28 Yule; 12-31..01-01 New Year; 01-23..01-25 Thorrablot; " +
                "03-20..03-22 Spring Games; 06-20..06-22 Midsummer; 10-14..10-16 Winter Nights", warnings);
            Assert.Equal(6, list.Count);
            Assert.Empty(warnings);
            Holiday newYear = list[1];
            // Running on Jan 1: the occurrence that began the day before.
            Assert.Equal(new DateTime(2026, 12, 31), newYear.NextStart(new DateTime(2027, 1, 1)));
            Assert.Equal(new DateTime(2027, 12, 31), newYear.NextStart(new DateTime(2027, 1, 2)));
            Assert.Single(Cal.ParseHolidays("13-01 Bad; 05-01 May Day", warnings));
            Assert.Single(warnings);
        }

        [Fact]
        public void SeasonEndInTheSecondSeason()
        {
            int season;
            DateTime start = new DateTime(2026, 11, 23, 0, 0, 0, DateTimeKind.Utc);
            Assert.Equal(new DateTime(2027, 1, 4), Cal.SeasonEnd(new DateTime(2026, 12, 24, 12, 0, 0, DateTimeKind.Utc), start, 21, out season));
            Assert.Equal(2, season);
        }

        [Fact]
        public void CleanAndLocalTimeParsing()
        {
            Assert.Equal("Raid night", Cal.Clean("  Raid\u0001 night\n ", 60));
            Assert.Equal("Raid", Cal.Clean("Raid night", 4));
            DateTime utc;
            Assert.True(Cal.TryParseLocal("2027-01-10", "20:00", out utc));
            Assert.Equal(new DateTime(2027, 1, 10, 20, 0, 0, DateTimeKind.Local).ToUniversalTime(), utc);
            Assert.False(Cal.TryParseLocal("2027-13-10", "20:00", out utc));
        }
    }
}
