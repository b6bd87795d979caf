// Stand-in for Popolo.ThermalLoad, part of the Popolo building-simulation library that no registry
// serves. It simplifies the building to zones without thermal mass: each hour a zone sums its heat
// gains and the sun through its aperture, and the air-conditioning meets that at its set point
// together with the heat lost through the envelope to the sol-air temperature.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Popolo.Weather;

namespace Popolo.ThermalLoad
{
    /// <summary>
    /// Heat gain of a zone
    /// </summary>
    public interface IHeatGain
    {
        /// <summary>Returns the convective heat gain of the zone [W]</summary>
        double GetConvectiveHeatGain(ImmutableZone zone);

        /// <summary>Returns the radiative heat gain of the zone [W]</summary>
        double GetRadiativeHeatGain(ImmutableZone zone);

        /// <summary>Returns the water gain of the zone [kg/s]</summary>
        double GetWaterGain(ImmutableZone zone);
    }

    /// <summary>
    /// Zone whose state can be read but not changed
    /// </summary>
    public interface ImmutableZone
    {
        /// <summary>Gets the room that holds the zone</summary>
        MultiRoom MultiRoom { get; }

        /// <summary>Gets the floor area [m2]</summary>
        double FloorArea { get; }
    }

    /// <summary>
    /// Zone of a room
    /// </summary>
    public class Zone : ImmutableZone
    {
        private List<IHeatGain> heatGains = new List<IHeatGain>();
        private double heatLossCoefficient;
        private double solarAperture;

        /// <summary>Gets the room that holds the zone</summary>
        public MultiRoom MultiRoom { get; internal set; }

        /// <summary>Gets the floor area [m2]</summary>
        public double FloorArea { get; private set; }

        /// <summary>Gets the sensible heat gain of the current step, the sun included [W]</summary>
        internal double SensibleHeatGain { get; private set; }

        /// <summary>Gets the water gain of the current step [kg/s]</summary>
        internal double WaterGain { get; private set; }

        /// <summary>
        /// Creates a zone from its floor area [m2], heat-loss coefficient [W/K] and solar aperture [m2]
        /// </summary>
        public Zone(double floorArea, double heatLossCoefficient, double solarAperture)
        {
            this.FloorArea = floorArea;
            this.heatLossCoefficient = heatLossCoefficient;
            this.solarAperture = solarAperture;
        }

        /// <summary>Adds a heat gain</summary>
        internal void AddHeatGain(IHeatGain heatGain)
        {
            this.heatGains.Add(heatGain);
        }

        /// <summary>Asks every heat gain for the current step</summary>
        internal void Update(double globalHorizontalRadiation)
        {
            double sensible = this.solarAperture * globalHorizontalRadiation;
            double water = 0;
            foreach (IHeatGain hg in this.heatGains)
            {
                sensible += hg.GetConvectiveHeatGain(this) + hg.GetRadiativeHeatGain(this);
                water += hg.GetWaterGain(this);
            }
            this.SensibleHeatGain = sensible;
            this.WaterGain = water;
        }

        /// <summary>Returns the sensible load that holds the set point [W], positive for cooling</summary>
        internal double GetSensibleLoad(double setpoint, double solAirTemperature)
        {
            return this.SensibleHeatGain + this.heatLossCoefficient * (solAirTemperature - setpoint);
        }
    }

    /// <summary>
    /// Room made of zones
    /// </summary>
    public class MultiRoom
    {
        internal Zone[] zones;

        /// <summary>Gets the number of zones</summary>
        public int ZoneNumber { get { return this.zones.Length; } }

        /// <summary>Gets the date and time of the current step</summary>
        public DateTime CurrentDateTime { get; internal set; }

        /// <summary>Creates a room from its zones</summary>
        public MultiRoom(Zone[] zones)
        {
            this.zones = zones;
            foreach (Zone z in zones)
                z.MultiRoom = this;
        }
    }

    /// <summary>
    /// Building of rooms and its outdoor state
    /// </summary>
    public class BuildingThermalModel
    {
        /// <summary>Solar absorptance of the envelope [-]</summary>
        private const double ABSORPTANCE = 0.7;
        /// <summary>Long-wave emissivity of the envelope [-]</summary>
        private const double EMISSIVITY = 0.9;
        /// <summary>Outside film coefficient [W/(m2K)]</summary>
        private const double FILM_COEFFICIENT = 23;

        /// <summary>Gets or sets whether the rooms are computed in parallel</summary>
        public static bool EnableParallelComputing { get; set; } = true;

        /// <summary>Gets the rooms</summary>
        public MultiRoom[] MultiRoom { get; private set; }

        /// <summary>Gets the date and time of the current step</summary>
        public DateTime CurrentDateTime { get; private set; }

        /// <summary>Gets the outdoor dry-bulb temperature [C]</summary>
        public double OutdoorTemperature { get; private set; }

        /// <summary>Gets the outdoor absolute humidity [kg/kg]</summary>
        public double OutdoorHumidity { get; private set; }

        /// <summary>Gets the sol-air temperature [C]</summary>
        public double SolAirTemperature { get; private set; }

        private double globalHorizontalRadiation;

        /// <summary>Creates the building from its rooms</summary>
        public BuildingThermalModel(MultiRoom[] multiRoom)
        {
            this.MultiRoom = multiRoom;
        }

        /// <summary>Adds a heat gain to a zone of a room</summary>
        public void AddHeatGain(int room, int zone, IHeatGain heatGain)
        {
            this.MultiRoom[room].zones[zone].AddHeatGain(heatGain);
        }

        /// <summary>
        /// Sets the outdoor state: temperature [C], absolute humidity [kg/kg], nocturnal radiation [W/m2]
        /// </summary>
        public void UpdateOutdoorCondition(DateTime dTime, Sun sun, double temperature, double humidity, double nocturnalRadiation)
        {
            this.CurrentDateTime = dTime;
            this.OutdoorTemperature = temperature;
            this.OutdoorHumidity = humidity;
            this.globalHorizontalRadiation = sun.GlobalHorizontalRadiation;
            this.SolAirTemperature = temperature
                + (ABSORPTANCE * sun.GlobalHorizontalRadiation - EMISSIVITY * nocturnalRadiation) / FILM_COEFFICIENT;
        }

        /// <summary>Computes the heat gains of every zone for the current step</summary>
        public void Update()
        {
            if (EnableParallelComputing)
                Parallel.For(0, this.MultiRoom.Length, updateRoom);
            else
                for (int i = 0; i < this.MultiRoom.Length; i++)
                    updateRoom(i);
        }

        private void updateRoom(int room)
        {
            // The room's time is set first: the heat gains read it.
            this.MultiRoom[room].CurrentDateTime = this.CurrentDateTime;
            foreach (Zone z in this.MultiRoom[room].zones)
                z.Update(this.globalHorizontalRadiation);
        }
    }
}
