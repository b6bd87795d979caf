using System;
using System.IO;
using Popolo.HVAC.HeatSource;
using Popolo.HVAC.SubSystem;
using Popolo.Numerics;
using Popolo.ThermalLoad;
using Popolo.Weather;
using Popolo.BuildingOccupant;

namespace DDCF
{
    /// <summary>
    /// Model office building, its plant and control, and its weather
    /// </summary>
    public static class SHASE_SimulationTest
    {
        /// <summary>Heat sources have the higher COPs</summary>
        public static bool IS_HIGHEFF_HSOURCE = false;

        /// <summary>AHUs recover heat from the outdoor air</summary>
        public static bool USE_REGENERATOR = false;

        /// <summary>The CO2 level sets the outdoor-air ratio</summary>
        public static bool USE_CO2CNTRL = false;

        /// <summary>Floor areas of the north and the south office and of the core [m2]</summary>
        private static readonly double[] ROOM_AREA = { 595, 504, 300 };
        /// <summary>Floor areas of the perimeter zones of the north and the south office [m2]</summary>
        private static readonly double[] PERIMETER_AREA = { 175, 150 };
        /// <summary>Heat-loss coefficients of the north and the south perimeter zone [W/K]</summary>
        private static readonly double[] HEAT_LOSS_COEFFICIENT = { 210, 180 };
        /// <summary>Solar apertures of the north and the south perimeter zone [m2]</summary>
        private static readonly double[] SOLAR_APERTURE = { 5, 15 };
        /// <summary>Supply air and outdoor air per floor area [m3/(m2 h)]</summary>
        private const double SUPPLY_AIR_RATE = 10, OUTDOOR_AIR_RATE = 3;

        /// <summary>
        /// Makes the building (6 floors of a north office, a south office and a core) and its 12 AHUs
        /// </summary>
        public static void MakeAHUSystem(out BuildingThermalModel buildingModel, out AHUSystem ahuSystem, bool isCAVSystem, bool addStandardHeatGain)
        {
            // Room 3i is the north office, 3i + 1 the south office and 3i + 2 the core.
            MultiRoom[] rooms = new MultiRoom[18];
            for (int i = 0; i < 6; i++)
            {
                for (int j = 0; j < 2; j++)
                    rooms[3 * i + j] = new MultiRoom(new Zone[] {
                        new Zone(PERIMETER_AREA[j], HEAT_LOSS_COEFFICIENT[j], SOLAR_APERTURE[j]),
                        new Zone(ROOM_AREA[j] - PERIMETER_AREA[j], 0, 0) });
                rooms[3 * i + 2] = new MultiRoom(new Zone[] { new Zone(ROOM_AREA[2], 0, 0) });
            }
            buildingModel = new BuildingThermalModel(rooms);

            // AHU k serves the office that tenant k rents.
            AirHandlingUnit[] ahus = new AirHandlingUnit[12];
            for (int k = 0; k < ahus.Length; k++)
            {
                int room = (k / 2) * 3 + k % 2;
                double area = ROOM_AREA[k % 2];
                ahus[k] = new AirHandlingUnit(rooms[room], area * SUPPLY_AIR_RATE / 3600, area * OUTDOOR_AIR_RATE / 3600, isCAVSystem, USE_REGENERATOR);
                if (addStandardHeatGain)
                {
                    TenantLoad tLoad = new TenantLoad(new OfficeTenant(OfficeTenant.CategoryOfIndustry.MANUFACTURING, area, OfficeWorker.DaysOfWeek.ALLWEEK, new MersenneTwister((uint)k)));
                    for (int j = 0; j < rooms[room].ZoneNumber; j++)
                        buildingModel.AddHeatGain(room, j, tLoad);
                }
            }
            ahuSystem = new AHUSystem(ahus);
        }

        /// <summary>
        /// Makes the heat source: two units of air-source modular chillers and an absorption chiller-heater
        /// </summary>
        public static void MakeHeatSourceSystem(out HeatSourceSystemModel hSys, out AirHeatSourceModularChillersSystem ahSys, out DirectFiredAbsorptionChillerSystem arSys)
        {
            ahSys = new AirHeatSourceModularChillersSystem(IS_HIGHEFF_HSOURCE
                ? new AirHeatSourceModularChillers(4, 30, 25, 4.5, 4.0)
                : new AirHeatSourceModularChillers(4, 30, 25, 3.5, 3.3), 2);
            arSys = new DirectFiredAbsorptionChillerSystem(IS_HIGHEFF_HSOURCE
                ? new DirectFiredAbsorptionChiller(350, 300, 1.35, 0.93)
                : new DirectFiredAbsorptionChiller(350, 300, 1.0, 0.86));
            hSys = new HeatSourceSystemModel(ahSys, arSys);
        }

        /// <summary>
        /// Runs the AHUs on weekdays 8:00-21:00: cooling June-September, heating December-March
        /// </summary>
        public static void ControlAHUSystem(BuildingThermalModel buildingModel, AHUSystem ahuSystem)
        {
            int month = buildingModel.CurrentDateTime.Month;
            setAHUMode(buildingModel.CurrentDateTime, ahuSystem, isWinter(buildingModel.CurrentDateTime)
                ? AHUSystem.OperatingMode.HEATING
                : (6 <= month && month <= 9 ? AHUSystem.OperatingMode.COOLING : AHUSystem.OperatingMode.STOP));
        }

        /// <summary>
        /// Runs the AHUs on weekdays 8:00-21:00: heating December-March, cooling the other months
        /// </summary>
        public static void ControlAHUSystem_NoMidSeason(BuildingThermalModel buildingModel, AHUSystem ahuSystem)
        {
            setAHUMode(buildingModel.CurrentDateTime, ahuSystem, isWinter(buildingModel.CurrentDateTime)
                ? AHUSystem.OperatingMode.HEATING : AHUSystem.OperatingMode.COOLING);
        }

        /// <summary>
        /// Heats December-March and cools the other months
        /// </summary>
        public static void ControlHeatSourceSystem(HeatSourceSystemModel hSys)
        {
            hSys.Mode = isWinter(hSys.CurrentDateTime)
                ? HeatSourceSystemModel.OperatingMode.HEATING : HeatSourceSystemModel.OperatingMode.COOLING;
        }

        /// <summary>
        /// Updates each tenant's CO2 level with its AHU's outdoor air and sets the outdoor-air ratio
        /// </summary>
        public static void ApplyCO2Control(AHUSystem ahuSystem, TenantLoad[] tenantLoads)
        {
            for (int i = 0; i < tenantLoads.Length; i++)
            {
                tenantLoads[i].UpdateCO2State(ahuSystem.Controllers[i].OutdoorAirFlowRate);
                ahuSystem.Controllers[i].OutdoorAirRatio = USE_CO2CNTRL ? tenantLoads[i].OAVolumeSetpoint : 1;
            }
        }

        /// <summary>
        /// Reads 8760 hours from a HASP weather file: temperature [C], absolute humidity [kg/kg],
        /// direct normal, horizontal and nocturnal radiation [W/m2]
        /// </summary>
        public static void LoadWeatherData(string path, out double[] temperature, out double[] absoluteHumidity,
            out double[] directNormalRadiation, out double[] horizontalRadiation, out double[] nightSkyRadiation)
        {
            temperature = new double[8760];
            absoluteHumidity = new double[8760];
            directNormalRadiation = new double[8760];
            horizontalRadiation = new double[8760];
            nightSkyRadiation = new double[8760];
            // Radiation is given in 0.01 MJ/(m2 h).
            const double RADIATION = 1e4 / 3600;

            // 7 lines a day, 24 three-digit values each; lines 6 and 7 are not used.
            using (StreamReader sr = new StreamReader(path))
            {
                string[] lines = new string[7];
                for (int d = 0; d < 365; d++)
                {
                    for (int l = 0; l < lines.Length; l++)
                        lines[l] = sr.ReadLine();
                    for (int h = 0; h < 24; h++)
                    {
                        int n = 24 * d + h;
                        temperature[n] = (haspValue(lines[0], h) - 500) / 10.0;
                        absoluteHumidity[n] = haspValue(lines[1], h) / 10000.0;
                        directNormalRadiation[n] = haspValue(lines[2], h) * RADIATION;
                        horizontalRadiation[n] = haspValue(lines[3], h) * RADIATION;
                        nightSkyRadiation[n] = haspValue(lines[4], h) * RADIATION;
                    }
                }
            }
        }

        /// <summary>
        /// Draws 8760 hours of Tokyo-like weather: temperature [C], absolute humidity [kg/kg],
        /// direct normal, horizontal and nocturnal radiation [W/m2]
        /// </summary>
        public static void MakeWeatherData(uint seed, out double[] temperature, out double[] absoluteHumidity,
            out double[] directNormalRadiation, out double[] horizontalRadiation, out double[] nightSkyRadiation)
        {
            temperature = new double[8760];
            absoluteHumidity = new double[8760];
            directNormalRadiation = new double[8760];
            horizontalRadiation = new double[8760];
            nightSkyRadiation = new double[8760];

            MersenneTwister mt = new MersenneTwister(seed);
            Sun sun = new Sun(Sun.City.TOKYO);
            DateTime dTime = new DateTime(1999, 1, 1, 0, 0, 0);
            double deviation = 0;
            for (int d = 0; d < 365; d++)
            {
                // Seasonal cycle (coldest in late January) with a day-to-day deviation that persists.
                double season = -Math.Cos(2 * Math.PI * (d - 25) / 365.0);
                deviation = 0.7 * deviation + 3.0 * (2 * mt.NextDouble() - 1);
                double clearness = 0.2 + 0.55 * mt.NextDouble();
                double relativeHumidity = 0.6 + 0.1 * season + 0.15 * (2 * mt.NextDouble() - 1);
                // Diffuse share of the global radiation falls as the sky clears; cloudiness 0 to 1.
                double diffuseShare = Math.Min(1, Math.Max(0.15, 1.1 - 1.2 * clearness));
                double cloudiness = (0.75 - clearness) / 0.55;

                for (int h = 0; h < 24; h++)
                {
                    int n = 24 * d + h;
                    double tmp = 16.3 + 10.5 * season + deviation + (2 + 4 * clearness) * Math.Cos(2 * Math.PI * (h - 14) / 24.0);
                    double vaporPressure = relativeHumidity * 611.2 * Math.Exp(17.62 * tmp / (243.12 + tmp));
                    temperature[n] = tmp;
                    absoluteHumidity[n] = 0.622 * vaporPressure / (101325 - vaporPressure);

                    sun.Update(dTime.AddHours(n + 0.5));
                    double sinH = Math.Sin(sun.Altitude);
                    if (0 < sinH)
                    {
                        horizontalRadiation[n] = clearness * 1367 * sinH;
                        directNormalRadiation[n] = clearness * 1367 * (1 - diffuseShare);
                    }

                    // Brunt's sky emissivity from the vapour pressure [hPa], lowered by clouds.
                    double emissivity = 0.52 + 0.065 * Math.Sqrt(vaporPressure / 100);
                    nightSkyRadiation[n] = 5.67e-8 * Math.Pow(tmp + 273.15, 4) * (1 - emissivity) * (1 - 0.65 * cloudiness);
                }
            }
        }

        /// <summary>December to March</summary>
        private static bool isWinter(DateTime dTime)
        {
            return dTime.Month == 12 || dTime.Month <= 3;
        }

        /// <summary>Sets every AHU's mode; weekends and hours outside 8:00-21:00 stop them</summary>
        private static void setAHUMode(DateTime dTime, AHUSystem ahuSystem, AHUSystem.OperatingMode mode)
        {
            if (dTime.DayOfWeek == DayOfWeek.Saturday || dTime.DayOfWeek == DayOfWeek.Sunday || dTime.Hour < 8 || 21 <= dTime.Hour)
                mode = AHUSystem.OperatingMode.STOP;
            foreach (AHUController c in ahuSystem.Controllers)
                c.Mode = mode;
        }

        /// <summary>Value of an hour in a HASP line</summary>
        private static int haspValue(string line, int hour)
        {
            return int.Parse(line.Substring(3 * hour, 3));
        }
    }
}
