/*
 * Runs the built program as a separate dotnet process in a fresh temporary folder per test and
 * checks the files it leaves there. The folder comes from the field initializer and Dispose
 * removes it. start launches the process with its output drained in the background, run waits for
 * it to end and requires exit code 0, and readRows parses a comma-separated numeric file from the
 * folder. Some tests first write input files, such as a synthetic weather file or setting.ini,
 * into the folder so the program finds them in its working directory.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace DDCF.Tests
{
    /// <summary>
    /// The studies, started as the README says, each in a folder of its own
    /// </summary>
    public class StudyTests : IDisposable
    {
        /// <summary>Empty folder of this test to run the studies in</summary>
        private readonly string dir = Directory.CreateTempSubdirectory("ddcf-").FullName;

        public void Dispose()
        {
            // The recursive delete also removes every output file; xUnit creates and disposes a
            // new instance for each test, so no outputs are shared.
            Directory.Delete(this.dir, true);
        }

        /// <summary>Starts the program in the test's folder</summary>
        private Process start(params string[] args)
        {
            // Output is redirected and read asynchronously below so that a long run cannot fill
            // the pipe and stall the child.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = this.dir, RedirectStandardOutput = true };
            // dotnet is given the path of the assembly that contains TenantLoad, followed by the
            // test's own arguments.
            info.ArgumentList.Add(typeof(TenantLoad).Assembly.Location);
            foreach (string a in args)
                info.ArgumentList.Add(a);
            Process p = Process.Start(info);
            p.BeginOutputReadLine();
            return p;
        }

        /// <summary>Runs the program in the test's folder to its end</summary>
        private void run(params string[] args)
        {
            using (Process p = start(args))
            {
                p.WaitForExit();
                // Any nonzero exit code fails the calling test.
                Assert.Equal(0, p.ExitCode);
            }
        }

        private double[][] readRows(string name)
        {
            // Parsing uses the invariant culture so that '.' is the decimal point on any machine;
            // a blank line or a non-numeric field throws.
            return File.ReadAllLines(Path.Combine(this.dir, name)).Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
        }

        [Fact]
        public void VacancyStudyWritesEveryCaseWithTheDeviationOutermost()
        {
            // With no arguments the program is expected to write VacaancyTest.csv.
            run();

            int[] schMonth = { 2, 4, 6, 8, 10, 12, 14, 16, 18 };
            int[] devMonth = { 16, 25, 36 };
            double[] temProv = { 0.1, 0.15, 0.2, 0.25, 0.3, 0.35, 0.4, 0.45, 0.5 };
            string[] lines = File.ReadAllLines(Path.Combine(this.dir, "VacaancyTest.csv"));
            // 243 = 3 deviation months × 9 schedule months × 9 proportions.
            Assert.Equal(243, lines.Length);
            for (int r = 0; r < lines.Length; r++)
            {
                string[] f = lines[r].Split(',');
                Assert.Equal(4 + 15000, f.Length);
                Assert.Equal("Case:", f[0]);
                // The proportion changes on every row, the schedule month every 9 rows and cycles
                // every 81, and the deviation month every 81 rows; for r = 100 the expected values
                // are 6, 25 and 0.15.
                Assert.Equal(schMonth[(r / 9) % 9], int.Parse(f[1]));
                Assert.Equal(devMonth[r / 81], int.Parse(f[2]));
                Assert.Equal(temProv[r % 9], double.Parse(f[3], CultureInfo.InvariantCulture));
                Assert.All(f.Skip(4), v => Assert.InRange(double.Parse(v, CultureInfo.InvariantCulture), 0, 1));
            }
        }

        [Fact]
        public void TwentyFourHourStudyCountsMoreOccupantsByDayThanByNight()
        {
            string path = Path.Combine(this.dir, "test24Hour.csv");
            // Starting empty guarantees at least one poll.
            string[] rows = new string[0];
            // The study runs 5000 cases; a few complete rows are enough.
            using (Process p = start("24hour"))
            {
                // Polls twice a second until four rows exist or the program stops by itself.
                while (rows.Length < 4 && !p.HasExited)
                {
                    Thread.Sleep(500);
                    // SkipLast(1) drops whatever follows the last newline, which is either an
                    // empty string or a row still being written.
                    if (File.Exists(path))
                        rows = File.ReadAllText(path).Split('\n').SkipLast(1).ToArray();
                }
                // The study is killed once enough rows exist, and WaitForExit lets it end before
                // Dispose deletes the folder.
                p.Kill();
                p.WaitForExit();
            }

            Assert.True(4 <= rows.Length);
            foreach (string row in rows)
            {
                double[] v = row.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                // Each row holds a case index followed by 24 values.
                Assert.Equal(25, v.Length);
                Assert.InRange((int)v[0], 0, 4999);
                // The smallest of the 10th to 15th values after the index must exceed the largest
                // of the first six.
                Assert.True(v.Skip(1 + 10).Take(6).Min() > v.Skip(1).Take(6).Max());
            }
        }

        /// <summary>Writes a 365-day HASP file: mild winters, hot summers, sun by day</summary>
        private static void writeHASP(string path)
        {
            StringBuilder sb = new StringBuilder();
            for (int d = 0; d < 365; d++)
            {
                // season runs from -1 at day 25 to +1 about half a year later.
                double season = -Math.Cos(2 * Math.PI * (d - 25) / 365);
                int[][] lines = new int[7][];
                for (int l = 0; l < 7; l++)
                    lines[l] = new int[24];
                for (int h = 0; h < 24; h++)
                {
                    // sun is 0 up to hour 6 and from hour 18 on, and peaks at 1 at noon.
                    double sun = Math.Max(0, Math.Sin(Math.PI * (h - 6) / 12));
                    // The value 16 + 10·season + 4·cos peaks at hour 14 and is stored as 500 plus
                    // ten times itself; a summer afternoon gives 30 → 800 and a winter night 2 →
                    // 520.
                    lines[0][h] = (int)(500 + 10 * (16 + 10 * season + 4 * Math.Cos(2 * Math.PI * (h - 14) / 24)));
                    lines[1][h] = (int)(80 + 60 * season);
                    lines[2][h] = (int)(150 * sun);
                    lines[3][h] = (int)(200 * sun);
                    lines[4][h] = 30;
                }
                for (int l = 0; l < 7; l++)
                    sb.Append(string.Concat(lines[l].Select(v => v.ToString("D3")))).Append("0101" + (l + 1) + "\n");
            }
            File.WriteAllText(path, sb.ToString());
        }

        [Fact]
        public void StandardCaseFollowsTheWeather()
        {
            writeHASP(Path.Combine(this.dir, "3639999.has"));
            run("standard", "out.csv");

            // .NET needs the code-pages provider registered before Shift_JIS can be obtained.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string[] lines = File.ReadAllLines(Path.Combine(this.dir, "out.csv"), Encoding.GetEncoding("Shift_JIS"));
            Assert.Contains("外気乾球温度", lines[0]);
            // A header line plus 365 × 24 = 8760 hourly rows.
            Assert.Equal(8761, lines.Length);
            double summerCooling = 0, summerElectricity = 0, winterHeating = 0, night = 0;
            for (int i = 0; i < 8760; i++)
            {
                string[] f = lines[i + 1].Split(',');
                Assert.Equal(32, f.Length);
                // v starts at column 11, so column k is v[k - 11].
                double[] v = f.Skip(11).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                DateTime t = new DateTime(2006, 1, 1).AddHours(i);
                // Working hours are weekdays from 8 up to 21.
                bool isWorkingHour = t.DayOfWeek != DayOfWeek.Saturday && t.DayOfWeek != DayOfWeek.Sunday && 8 <= t.Hour && t.Hour < 21;
                if (isWorkingHour && t.Month == 8)
                {
                    summerCooling += v[14 - 11] + v[23 - 11];
                    summerElectricity += v[0];
                }
                if (isWorkingHour && t.Month == 1)
                    winterHeating += v[15 - 11] + v[24 - 11];
                // Every energy and flow column, the unit count included, is 0 at night.
                if (t.Hour < 6)
                    night += v.Sum();
            }
            Assert.True(0 < summerCooling);
            Assert.True(0 < summerElectricity);
            Assert.True(0 < winterHeating);
            Assert.Equal(0, night);
        }

        private static readonly string[] RESULTS = { "Tenant", "Occupant", "PV", "Elec", "Gas", "Water", "Sewage" };

        /// <summary>Writes setting.ini for one year with the six flags as given, and runs the Monte Carlo</summary>
        private void runDDCF(int cases, params string[] flags)
        {
            // The first six keys carry fixed values; the last six are left open for the flags in
            // order.
            string[] keys = { "THREADS=2", "RANDOM_SEED=7", "YEARS=1", "MC_NUMBER=" + cases, "SIM_START=0", "SIM_END=" + cases,
                "CALC_ENERGY=", "CALC_FLUSH=", "CALC_PVPNL=", "IS_HIGHEFF_HSOURCE=", "USE_REGENERATOR=", "USE_CO2CNTRL=" };
            // For example, flags[0] = "1" yields "CALC_ENERGY=1;comment"; fewer than six flags
            // throws.
            File.WriteAllLines(Path.Combine(this.dir, "setting.ini"), keys.Select((k, i) => k + (i < 6 ? "" : flags[i - 6]) + ";comment"));
            run("ddcf");
        }

        [Fact]
        public void MonteCarloWritesMonthlyTotalsOfEachCase()
        {
            runDDCF(2, "1", "1", "1", "1", "1", "1");
            foreach (string name in RESULTS)
            {
                double[][] rows = readRows("DDCF_" + name + ".csv");
                // Rows may come in any order, so the case indices are sorted before comparison.
                Assert.Equal(new double[] { 0, 1 }, rows.Select(r => r[0]).OrderBy(c => c));
                // 13 fields are the case index plus twelve months.
                Assert.All(rows, r => Assert.Equal(13, r.Length));
            }
            double[][] tenants = readRows("DDCF_Tenant.csv");
            Assert.All(tenants.SelectMany(r => r.Skip(1)), v => Assert.InRange(v, 0, 12));
            foreach (string name in new[] { "Elec", "Gas", "PV" })
                Assert.All(readRows("DDCF_" + name + ".csv"), r => Assert.True(0 < r.Skip(1).Sum()));
            // Sorting by case aligns the water and sewage rows for the comparison below.
            double[][] water = readRows("DDCF_Water.csv").OrderBy(r => r[0]).ToArray();
            double[][] sewage = readRows("DDCF_Sewage.csv").OrderBy(r => r[0]).ToArray();
            for (int c = 0; c < 2; c++)
                for (int m = 1; m <= 12; m++)
                    Assert.True(sewage[c][m] <= water[c][m]);
        }

        [Fact]
        public void MonteCarloFlagsSwitchTheirParts()
        {
            // Each call rewrites setting.ini, reruns one case and returns the yearly Elec and Gas
            // sums of that case.
            Func<string[], double[]> energy = flags =>
            {
                runDDCF(1, flags);
                return new[] { "Elec", "Gas" }.Select(n => readRows("DDCF_" + n + ".csv")[0].Skip(1).Sum()).ToArray();
            };
            double[] baseline = energy(new[] { "1", "0", "0", "0", "0", "0" });
            // Turning on IS_HIGHEFF_HSOURCE must lower the yearly electricity.
            Assert.True(energy(new[] { "1", "0", "0", "1", "0", "0" })[0] < baseline[0]);
            // The regenerator and CO2 control flags only have to change some total.
            Assert.NotEqual(baseline, energy(new[] { "1", "0", "0", "0", "1", "0" }));
            Assert.NotEqual(baseline, energy(new[] { "1", "0", "0", "0", "0", "1" }));
            // Only a flag written exactly as 1 is on.
            Assert.Equal(baseline, energy(new[] { "1", "0", "0", "1 ", "true", "01" }));

            // Without the energy, water and sewage hold the flush water alone.
            runDDCF(1, "0", "1", "0", "0", "0", "0");
            // The whole row, case index included, must match the sewage row.
            double[] water = readRows("DDCF_Water.csv")[0];
            Assert.Equal(water, readRows("DDCF_Sewage.csv")[0]);
            Assert.True(0 < water.Skip(1).Sum());
            Assert.Equal(0, readRows("DDCF_Elec.csv")[0].Skip(1).Sum());
        }
    }
}
