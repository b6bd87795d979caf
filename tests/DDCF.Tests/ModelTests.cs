/*
 * Unit tests check tenant occupancy series, a seeded growth series, the heat, water and CO2 loads
 * a tenant puts on a zone, and the reading of a fixed-width weather file. The tenant-load tests
 * run one hour of BuildingThermalModel, so the zone's Update asks the load for its gains, and then
 * ask the load again for the same zone. Fixed seeds keep every random run repeatable.
 */
using System;
using System.Linq;
using Popolo.BuildingOccupant;
using Popolo.Numerics;
using Popolo.ThermalLoad;
using Popolo.Weather;
using Xunit;

namespace DDCF.Tests
{
    public class TenantProcessTests
    {
        [Fact]
        public void VacantStartSearchesAtLeastTheNoticePeriod()
        {
            // With -1 as the second argument and seed 3, the first six of the 240 entries must be
            // 0, and a nonzero tenant id must appear somewhere later.
            int[] process = new TenantProcess(3).MakeProcess(240, -1);
            Assert.All(process.Take(6), id => Assert.Equal(0, id));
            Assert.Contains(process, id => id != 0);
        }

        [Fact]
        public void LeaseWithinTheNoticePeriodRunsToItsEnd()
        {
            // For fifty seeds in turn, a second argument of 20 must keep tenant 1 in the first
            // four entries.
            for (uint seed = 0; seed < 50; seed++)
                Assert.All(new TenantProcess(seed).MakeProcess(240, 20).Take(4), id => Assert.Equal(1, id));
        }

        [Fact]
        public void LaterTenantsAreNumberedUpward()
        {
            // The same instance serves all fifty calls, so each call carries on from the generator
            // state the previous call left.
            TenantProcess tp = new TenantProcess(5) { TermLeavingProbability = 0.5 };
            for (int i = 0; i < 50; i++)
            {
                int[] process = tp.MakeProcess(100, 0);
                Assert.Equal(100, process.Length);
                Assert.Equal(1, process[0]);
                int last = 1;
                // Vacant entries (0) are skipped, and each id must equal the previous one or
                // exceed it by one, starting from 1; 1,1,0,2,2 passes but 1,3 fails.
                foreach (int id in process.Where(id => id != 0))
                {
                    Assert.InRange(id, last, last + 1);
                    last = id;
                }
            }
        }
    }

    public class LogarithmicDiscreteTimeDiffustionModelTests
    {
        [Fact]
        public void SameSeedGivesTheSameSeries()
        {
            LogarithmicDiscreteTimeDiffustionModel a = new LogarithmicDiscreteTimeDiffustionModel(9, 0.02, 0.1, 0.3, 1);
            LogarithmicDiscreteTimeDiffustionModel b = new LogarithmicDiscreteTimeDiffustionModel(9, 0.02, 0.1, 0.3, 1);
            // Two models built from identical arguments must give equal series, and all 24 values
            // must differ, so the series is not constant.
            double[] series = Enumerable.Range(0, 24).Select(i => a.NextValue()).ToArray();
            Assert.Equal(series, Enumerable.Range(0, 24).Select(i => b.NextValue()));
            Assert.Equal(24, series.Distinct().Count());
        }

        [Fact]
        public void ZeroDeviationGivesTheTrendGrowth()
        {
            // The nth value must be 2·exp(0.12·n/12); for n = 12 that is 2e, about 5.4366.
            LogarithmicDiscreteTimeDiffustionModel m = new LogarithmicDiscreteTimeDiffustionModel(1, 0.12, 0, 0, 2);
            for (int n = 1; n <= 24; n++)
                Assert.Equal(2 * Math.Exp(0.12 * n / 12), m.NextValue(), 10);

            // With smoothing, the first step halves the trend, and the trend then holds the growth it makes.
            LogarithmicDiscreteTimeDiffustionModel s = new LogarithmicDiscreteTimeDiffustionModel(1, 0.12, 0, 0.5, 2);
            // The first smoothed value is the base, and each later step grows by exp(0.06/12);
            // step 13 must be first·e^0.06.
            double first = s.NextValue();
            for (int n = 2; n <= 24; n++)
                Assert.Equal(first * Math.Exp(0.06 * (n - 1) / 12), s.NextValue(), 10);
        }
    }

    public class TenantLoadTests
    {
        /// <summary>Runs one building step at a time with a tenant of 600 m2 on a 150 m2 zone</summary>
        private static double[] step(TenantLoad load, DateTime dTime)
        {
            // Heat-loss coefficient, aperture and radiation are all 0, so the zone's sensible gain
            // comes only from the tenant load.
            Zone zone = new Zone(150, 0, 0);
            BuildingThermalModel building = new BuildingThermalModel(new[] { new MultiRoom(new[] { zone }) });
            building.AddHeatGain(0, 0, load);
            building.UpdateOutdoorCondition(dTime, new Sun(Sun.City.TOKYO), 20, 0.01, 0);
            building.Update();
            return new[] { load.GetConvectiveHeatGain(zone), load.GetRadiativeHeatGain(zone), load.GetWaterGain(zone) };
        }

        [Theory]
        [InlineData(1, 218.0, 1.008e-5)]
        [InlineData(7, 196.3, 1.628e-5)]
        [InlineData(4, 211.2, 1.032e-5)]
        public void GainsPerAreaFollowTheSeason(int month, double perWorker, double waterPerWorker)
        {
            TenantLoad load = new TenantLoad(new OfficeTenant(OfficeTenant.CategoryOfIndustry.REAL_ESTATE, 600, OfficeWorker.DaysOfWeek.ALLWEEK, new MersenneTwister(1)));
            // The first day of the run has its schedule as well.
            double[] gains = step(load, new DateTime(2001, month, 1, 11, 0, 0));
            double n = load.Tenant.StayWorkerNumber;
            Assert.True(0 < n);
            // Expected value: 40% of the per-worker figure scaled by workers per 600 m2, plus 0.4
            // of 12 W/m2, over 150 m2. In January with 30 workers this is (218·0.4·30/600 +
            // 4.8)·150 = 1374 W.
            Assert.Equal((perWorker * 0.4 * n / 600 + 12 * 0.4) * 150, gains[0], 6);
            Assert.Equal((perWorker * 0.6 * n / 600 + 12 * 0.6) * 150, gains[1], 6);
            Assert.Equal(waterPerWorker * n / 600 * 150, gains[2], 12);
        }

        [Fact]
        public void LightingOnlyWhileSomeoneIsIn()
        {
            TenantLoad load = new TenantLoad(new OfficeTenant(OfficeTenant.CategoryOfIndustry.REAL_ESTATE, 600, OfficeWorker.DaysOfWeek.ALLWEEK, new MersenneTwister(1)));
            // At 11:00 on 10 January the convective gain must be positive.
            Assert.True(0 < step(load, new DateTime(2001, 1, 10, 11, 0, 0))[0]);
            // A schedule drawn before the step does not hold back the step's own loads.
            DateTime night = new DateTime(2001, 1, 11, 3, 0, 0);
            load.UpdateDailySchedule(night);
            // At 03:00 all three gains must be 0, even though the day's schedule was drawn just
            // before the step.
            Assert.Equal(new double[] { 0, 0, 0 }, step(load, night));
            Assert.Equal(0u, load.Tenant.StayWorkerNumber);
        }

        [Fact]
        public void CO2SettlesWithTheOutdoorAirAndDecaysWithTheDefaultFlow()
        {
            TenantLoad load = new TenantLoad(new OfficeTenant(OfficeTenant.CategoryOfIndustry.REAL_ESTATE, 600, OfficeWorker.DaysOfWeek.ALLWEEK, new MersenneTwister(1)));
            step(load, new DateTime(2001, 1, 10, 11, 0, 0));
            // The second comment names the argument as outdoor air in m3/s; with 10 workers, the
            // expected level is 400 + 1e6·0.2·10/3600/0.5, about 1511 ppm.
            for (int i = 0; i < 30; i++)
                load.UpdateCO2State(0.5);
            double occupied = load.CO2Level;
            // Steady state: 400 ppm plus the generated CO2 [m3/s] over the outdoor air [m3/s].
            Assert.Equal(400 + 1e6 * 0.2 * load.Tenant.StayWorkerNumber / 3600 / 0.5, occupied, 6);

            // With nobody in and no flow given, 0.05 air changes an hour carry it toward 400 ppm.
            step(load, new DateTime(2001, 1, 11, 3, 0, 0));
            // With zero flow, one step must cut the excess over 400 ppm by exp(-0.05); an excess
            // of 1000 ppm becomes about 951.
            load.UpdateCO2State(0);
            Assert.Equal(400 + (occupied - 400) * Math.Exp(-0.05), load.CO2Level, 6);
        }

        [Fact]
        public void NoTenantGivesNoGainsCO2OrFlushWater()
        {
            // A null tenant must give zero gains and zero flush water, and CO2Level must stay 0
            // rather than move to 400.
            TenantLoad load = new TenantLoad(null);
            Assert.Equal(new double[] { 0, 0, 0 }, step(load, new DateTime(2001, 1, 10, 11, 0, 0)));
            load.UpdateCO2State(0.5);
            Assert.Equal(0, load.CO2Level);
            load.UpdateDailySchedule(new DateTime(2001, 1, 11));
            Assert.Equal(0, load.CalculateFlushWater());
        }
    }

    public class WeatherDataTests
    {
        [Fact]
        public void LoadWeatherDataConvertsHASPUnits()
        {
            string path = System.IO.Path.GetTempFileName();
            // Hour h of every day: dry bulb 500 + h, humidity 100 + h, radiation 36, 72 and 18.
            string[] day = new string[7];
            for (int l = 0; l < 7; l++)
                day[l] = string.Concat(Enumerable.Range(0, 24).Select(h => (new[] { 500 + h, 100 + h, 36, 72, 18, 0, 0 })[l].ToString("D3")));
            System.IO.File.WriteAllLines(path, Enumerable.Repeat(day, 365).SelectMany(d => d));

            // Expected conversions: dry bulb (523 − 500)/10 = 2.3 at the last hour, humidity
            // 105/10000 = 0.0105, and radiation fields 36, 72 and 18 times 25/9, giving 100, 200
            // and 50.
            SHASE_SimulationTest.LoadWeatherData(path, out double[] t, out double[] x, out double[] dn, out double[] gh, out double[] nr);
            Assert.Equal(8760, t.Length);
            Assert.Equal(2.3, t[24 * 364 + 23], 10);
            Assert.Equal(0.0105, x[5], 10);
            Assert.Equal(100, dn[12], 10);
            Assert.Equal(200, gh[12], 10);
            Assert.Equal(50, nr[12], 10);
            System.IO.File.Delete(path);
        }
    }
}
