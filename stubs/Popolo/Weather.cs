// Stand-in for Popolo.Weather, part of the Popolo building-simulation library that no registry
// serves. It simplifies the sun to Tokyo alone and a textbook declination and equation-of-time formula.
using System;

namespace Popolo.Weather
{
    /// <summary>
    /// Position of the sun and the solar radiation
    /// </summary>
    public class Sun
    {
        /// <summary>City</summary>
        public enum City
        {
            /// <summary>Tokyo</summary>
            TOKYO
        }

        /// <summary>Latitude, longitude and standard meridian of Tokyo [deg]</summary>
        private const double LATITUDE = 35.68, LONGITUDE = 139.77, STANDARD_MERIDIAN = 135;

        /// <summary>Gets the solar altitude [rad]</summary>
        public double Altitude { get; private set; }

        /// <summary>Gets the solar azimuth, 0 to the south and positive to the west [rad]</summary>
        public double Azimuth { get; private set; }

        /// <summary>Gets the global horizontal radiation [W/m2]</summary>
        public double GlobalHorizontalRadiation { get; private set; }

        /// <summary>Gets the direct normal radiation [W/m2]</summary>
        public double DirectNormalRadiation { get; private set; }

        /// <summary>Gets the diffuse horizontal radiation [W/m2]</summary>
        public double DiffuseHorizontalRadiation
        {
            get { return Math.Max(0, this.GlobalHorizontalRadiation - this.DirectNormalRadiation * Math.Max(0, Math.Sin(this.Altitude))); }
        }

        /// <summary>Creates the sun seen from a city; only Tokyo exists</summary>
        public Sun(City city)
        {
        }

        /// <summary>Sets the global horizontal and the direct normal radiation [W/m2]</summary>
        public void SetGlobalHorizontalRadiation(double globalHorizontalRadiation, double directNormalRadiation)
        {
            this.GlobalHorizontalRadiation = globalHorizontalRadiation;
            this.DirectNormalRadiation = directNormalRadiation;
        }

        /// <summary>Computes the solar altitude and azimuth at a standard time</summary>
        public void Update(DateTime dTime)
        {
            double deg = Math.PI / 180;
            int n = dTime.DayOfYear;
            double declination = 23.45 * deg * Math.Sin(2 * Math.PI * (284 + n) / 365.0);
            double b = 2 * Math.PI * (n - 81) / 364.0;
            double equationOfTime = 9.87 * Math.Sin(2 * b) - 7.53 * Math.Cos(b) - 1.5 * Math.Sin(b);
            double solarTime = dTime.TimeOfDay.TotalHours + (4 * (LONGITUDE - STANDARD_MERIDIAN) + equationOfTime) / 60;
            double hourAngle = 15 * deg * (solarTime - 12);
            double lat = LATITUDE * deg;

            double sinH = Math.Sin(lat) * Math.Sin(declination) + Math.Cos(lat) * Math.Cos(declination) * Math.Cos(hourAngle);
            this.Altitude = Math.Asin(sinH);
            double cosH = Math.Cos(this.Altitude);
            this.Azimuth = Math.Atan2(Math.Cos(declination) * Math.Sin(hourAngle) / cosH,
                (sinH * Math.Sin(lat) - Math.Sin(declination)) / (cosH * Math.Cos(lat)));
        }
    }
}
