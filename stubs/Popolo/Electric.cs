// Stand-in for Popolo.Electric, part of the Popolo building-simulation library that no registry
// serves. It simplifies the panel to a south-facing plane with a fixed efficiency for its material,
// lowered as the cell, warmed by the sun and cooled by the wind, exceeds 25 C.
using System;
using Popolo.Weather;

namespace Popolo.Electric
{
    /// <summary>
    /// South-facing photovoltaic panel
    /// </summary>
    public class PhotovoltaicPanel
    {
        /// <summary>How the panel is mounted</summary>
        public enum MountType
        {
            /// <summary>Mounted on a rack in the open</summary>
            ON_SHINDOW
        }

        /// <summary>Cell material</summary>
        public enum MaterialType
        {
            /// <summary>Crystalline silicon</summary>
            SILICON
        }

        /// <summary>Efficiency of silicon cells [-]</summary>
        private const double SILICON_EFFICIENCY = 0.15;
        /// <summary>Loss of efficiency per degree above 25 C [1/K]</summary>
        private const double TEMPERATURE_COEFFICIENT = 0.0045;
        /// <summary>Ground reflectance [-]</summary>
        private const double ALBEDO = 0.2;

        private double area;
        private double tilt;

        /// <summary>Creates a panel from its area [m2] and tilt [deg]</summary>
        public PhotovoltaicPanel(double area, MountType mountType, MaterialType materialType, double tilt)
        {
            this.area = area;
            this.tilt = tilt * Math.PI / 180;
        }

        /// <summary>
        /// Returns the power [W] at an ambient temperature [C] and a wind speed [m/s]
        /// </summary>
        public double GetPower(double ambientTemperature, double windSpeed, Sun sun)
        {
            double cosTheta = 0;
            if (0 < sun.Altitude)
                cosTheta = Math.Max(0, Math.Sin(sun.Altitude) * Math.Cos(this.tilt)
                    + Math.Cos(sun.Altitude) * Math.Sin(this.tilt) * Math.Cos(sun.Azimuth));
            double irradiance = sun.DirectNormalRadiation * cosTheta
                + sun.DiffuseHorizontalRadiation * (1 + Math.Cos(this.tilt)) / 2
                + sun.GlobalHorizontalRadiation * ALBEDO * (1 - Math.Cos(this.tilt)) / 2;

            double cellTemperature = ambientTemperature + irradiance / (25 + 6.84 * windSpeed);
            return this.area * irradiance * SILICON_EFFICIENCY
                * (1 - TEMPERATURE_COEFFICIENT * Math.Max(0, cellTemperature - 25));
        }
    }
}
