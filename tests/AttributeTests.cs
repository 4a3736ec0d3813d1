/*
 * Checks that the assembly attributes read their dates month first even under de-DE and print them
 * in the current culture. It also checks that they reject text that is not a date and prefix plain
 * labels with their own names.
 */
using System;
using System.Globalization;
using System.Threading;
using Xunit;

namespace OSIsoft.Setup.AF.Tests
{
    public class AttributeTests
    {
        [Fact]
        public void DatesParseAsEnUsUnderAnyCultureAndLabelsAreTheirOwn()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                var buildTime = new AssemblyBuildTimeAttribute("12/1/2026 3:04:05 PM");
                var timeOut = new AssemblyTimeOutDateAttribute("2/3/2027");
                Assert.Equal(new DateTime(2026, 12, 1, 15, 4, 5), buildTime.BuildTime);
                Assert.Equal(new DateTime(2027, 2, 3), timeOut.TimeOutDate);
                // ToString follows the current culture: de-DE writes 1 December 2026 as
                // 01.12.2026, with a 24-hour time.
                Assert.Equal("BuildTime: 01.12.2026 15:04:05", buildTime.ToString());
                Assert.StartsWith("TimeOutDate: 03.02.2027", timeOut.ToString());
            }
            finally
            {
                // Restored before the culture-independent asserts, so later code on this thread
                // keeps its culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Throws<FormatException>(() => new AssemblyBuildTimeAttribute("not a date"));
            Assert.Equal("BuildLabel: L1", new AssemblyBuildLabelAttribute("L1").ToString());
            Assert.Equal("ProductVersion: 2.10", new AssemblyProductVersionAttribute("2.10").ToString());
        }
    }
}
