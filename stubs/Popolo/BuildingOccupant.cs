// Stand-in for Popolo.BuildingOccupant, part of the Popolo building-simulation library that no
// registry serves. It simplifies the occupants to a worker count from a per-category floor area per
// worker, a sex drawn with the category's share of men, and one arrival and leaving time a day.
using System;
using Popolo.Numerics;

namespace Popolo.BuildingOccupant
{
    /// <summary>
    /// Office worker whose state can be read but not changed
    /// </summary>
    public interface ImmutableOfficeWorker
    {
        /// <summary>Gets whether the worker is a man</summary>
        bool IsMale { get; }

        /// <summary>Returns the minutes the worker is scheduled in the office on the current day</summary>
        double CalculateStayInOfficeMinutes();
    }

    /// <summary>
    /// Office worker
    /// </summary>
    public class OfficeWorker : ImmutableOfficeWorker
    {
        /// <summary>Days of the week on which workers may come in</summary>
        public enum DaysOfWeek
        {
            /// <summary>Every day of the week</summary>
            ALLWEEK
        }

        /// <summary>Arrival and leaving time of the current day [minutes from midnight]; equal when absent</summary>
        internal int arrival, leaving;

        /// <summary>Gets whether the worker is a man</summary>
        public bool IsMale { get; private set; }

        internal OfficeWorker(bool isMale)
        {
            this.IsMale = isMale;
        }

        /// <summary>Returns the minutes the worker is scheduled in the office on the current day</summary>
        public double CalculateStayInOfficeMinutes()
        {
            return this.leaving - this.arrival;
        }
    }

    /// <summary>
    /// Office tenant and its workers
    /// </summary>
    public class OfficeTenant
    {
        /// <summary>Category of industry</summary>
        public enum CategoryOfIndustry
        {
            MANUFACTURING,
            CONSTRUCTION,
            INFORMATION_AND_COMMUNICATIONS,
            WHOLESALE_AND_RETAIL,
            FINANCE_AND_INSURANCE,
            REAL_ESTATE,
            PROFESSIONAL_SERVICES,
            OTHER_SERVICES
        }

        /// <summary>Floor area per worker by category [m2]</summary>
        private static readonly double[] AREA_PER_WORKER = { 12.0, 11.0, 9.0, 10.5, 8.5, 13.0, 9.5, 11.5 };
        /// <summary>Share of men by category [-]</summary>
        private static readonly double[] MALE_RATE = { 0.75, 0.8, 0.7, 0.6, 0.5, 0.6, 0.6, 0.55 };
        /// <summary>Probability that a worker comes in on a day [-]</summary>
        private const double ATTENDANCE_RATE = 0.9;
        /// <summary>Mean and standard deviation of the arrival time [min]</summary>
        private const double ARRIVAL_AVERAGE = 8.5 * 60, ARRIVAL_DEVIATION = 30;
        /// <summary>Mean and standard deviation of the leaving time [min]</summary>
        private const double LEAVING_AVERAGE = 18.5 * 60, LEAVING_DEVIATION = 60;

        private MersenneTwister rnd;
        private OfficeWorker[] workers;

        /// <summary>Gets the floor area [m2]</summary>
        public double FloorArea { get; private set; }

        /// <summary>Gets the number of workers</summary>
        public uint OfficeWorkerNumber { get { return (uint)this.workers.Length; } }

        /// <summary>Gets the number of workers in the office at the last status update</summary>
        public uint StayWorkerNumber { get; private set; }

        /// <summary>Gets the workers</summary>
        public ImmutableOfficeWorker[] OfficeWorkers { get { return this.workers; } }

        /// <summary>
        /// Creates a tenant; only ALLWEEK exists, so workers may come in on every day of the week
        /// </summary>
        public OfficeTenant(CategoryOfIndustry category, double floorArea, OfficeWorker.DaysOfWeek daysOfWeek, MersenneTwister rnd)
        {
            this.FloorArea = floorArea;
            this.rnd = rnd;
            this.workers = new OfficeWorker[(int)Math.Round(floorArea / AREA_PER_WORKER[(int)category])];
            for (int i = 0; i < this.workers.Length; i++)
                this.workers[i] = new OfficeWorker(rnd.NextDouble() < MALE_RATE[(int)category]);
        }

        /// <summary>
        /// Draws each worker's attendance, arrival and leaving time for the day
        /// </summary>
        public void UpdateDailySchedule(DateTime dTime)
        {
            foreach (OfficeWorker w in this.workers)
            {
                if (ATTENDANCE_RATE <= this.rnd.NextDouble())
                {
                    w.arrival = w.leaving = 0;
                    continue;
                }
                w.arrival = (int)Math.Max(0, ARRIVAL_AVERAGE + ARRIVAL_DEVIATION * normalRandom());
                w.leaving = (int)Math.Min(24 * 60, Math.Max(w.arrival, LEAVING_AVERAGE + LEAVING_DEVIATION * normalRandom()));
            }
        }

        /// <summary>
        /// Counts the workers in the office at the given time
        /// </summary>
        public void UpdateStatus(DateTime dTime)
        {
            int minute = dTime.Hour * 60 + dTime.Minute;
            uint n = 0;
            foreach (OfficeWorker w in this.workers)
                if (w.arrival <= minute && minute < w.leaving)
                    n++;
            this.StayWorkerNumber = n;
        }

        /// <summary>Standard normal random number (Box-Muller)</summary>
        private double normalRandom()
        {
            return Math.Sqrt(-2.0 * Math.Log(1.0 - this.rnd.NextDouble())) * Math.Cos(2.0 * Math.PI * this.rnd.NextDouble());
        }
    }
}
