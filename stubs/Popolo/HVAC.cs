// Stand-in for Popolo.HVAC and its namespaces SubSystem, HeatSource and Circuit, part of the Popolo
// building-simulation library that no registry serves. It simplifies the plant to one plain hourly
// energy balance with no dynamics: the AHUs meet their zones' loads and outdoor air at a set point,
// the heat source meets the coils' loads with fixed rated efficiencies (the air-source COP follows the
// outdoor temperature), and fans and pumps draw power in proportion to their flow.
using System;
using Popolo.ThermalLoad;
using Popolo.Weather;
using Popolo.HVAC.Circuit;
using Popolo.HVAC.HeatSource;
using Popolo.HVAC.SubSystem;

namespace Popolo.HVAC
{
    /// <summary>
    /// Air-conditioning system served with chilled and hot water
    /// </summary>
    public interface IAirConditioningSystemModel
    {
        /// <summary>Gets the cooling load of the coils in the current step [kW]</summary>
        double CoolingLoad { get; }

        /// <summary>Gets the heating load of the coils in the current step [kW]</summary>
        double HeatingLoad { get; }

        /// <summary>Meets the loads of the building's current step</summary>
        void Update(BuildingThermalModel buildingModel);
    }

    /// <summary>
    /// Building, air-conditioning systems and heat source as one whole
    /// </summary>
    public class HVACSystemModel
    {
        private BuildingThermalModel buildingModel;
        private IAirConditioningSystemModel[] acSystems;
        private double[] acFactors;
        private HeatSourceSystemModel heatSource;

        /// <summary>Gets or sets the chilled-water supply temperature set point [C]</summary>
        public double ChilledWaterSupplyTemperatureSetpoint
        {
            get { return this.heatSource.ChilledWaterSupplyTemperatureSetpoint; }
            set { this.heatSource.ChilledWaterSupplyTemperatureSetpoint = value; }
        }

        /// <summary>Gets or sets the hot-water supply temperature set point [C]</summary>
        public double HotWaterSupplyTemperatureSetpoint
        {
            get { return this.heatSource.HotWaterSupplyTemperatureSetpoint; }
            set { this.heatSource.HotWaterSupplyTemperatureSetpoint = value; }
        }

        /// <summary>Gets the chilled-water supply temperature [C]</summary>
        public double ChilledWaterSupplyTemperature { get { return this.heatSource.ChilledWaterSupplyTemperature; } }

        /// <summary>Gets the chilled-water return temperature [C]</summary>
        public double ChilledWaterReturnTemperature { get { return this.heatSource.ChilledWaterReturnTemperature; } }

        /// <summary>Gets the hot-water supply temperature [C]</summary>
        public double HotWaterSupplyTemperature { get { return this.heatSource.HotWaterSupplyTemperature; } }

        /// <summary>Gets the hot-water return temperature [C]</summary>
        public double HotWaterReturnTemperature { get { return this.heatSource.HotWaterReturnTemperature; } }

        /// <summary>Creates the whole from its parts</summary>
        public HVACSystemModel(BuildingThermalModel buildingModel, IAirConditioningSystemModel[] acSystems, HeatSourceSystemModel heatSource)
        {
            this.buildingModel = buildingModel;
            this.acSystems = acSystems;
            this.heatSource = heatSource;
            this.acFactors = new double[acSystems.Length];
            for (int i = 0; i < this.acFactors.Length; i++)
                this.acFactors[i] = 1;
        }

        /// <summary>Sets the share of a system's water demand that the heat source meets [-]</summary>
        public void SetACFactor(int system, double factor)
        {
            this.acFactors[system] = factor;
        }

        /// <summary>
        /// Sets the date and the outdoor state: temperature [C], absolute humidity [kg/kg],
        /// nocturnal radiation [W/m2]
        /// </summary>
        public void UpdateOutdoorCondition(DateTime dTime, Sun sun, double temperature, double humidity, double nocturnalRadiation)
        {
            this.buildingModel.UpdateOutdoorCondition(dTime, sun, temperature, humidity, nocturnalRadiation);
            this.heatSource.CurrentDateTime = dTime;
        }

        /// <summary>Computes one step: building, air-conditioning systems, then heat source</summary>
        public void Update()
        {
            this.buildingModel.Update();
            double coolingLoad = 0;
            double heatingLoad = 0;
            for (int i = 0; i < this.acSystems.Length; i++)
            {
                this.acSystems[i].Update(this.buildingModel);
                coolingLoad += this.acFactors[i] * this.acSystems[i].CoolingLoad;
                heatingLoad += this.acFactors[i] * this.acSystems[i].HeatingLoad;
            }
            this.heatSource.Update(coolingLoad, heatingLoad, this.buildingModel.OutdoorTemperature);
        }
    }
}

namespace Popolo.HVAC.Circuit
{
    /// <summary>
    /// Pump system whose state can be read but not changed
    /// </summary>
    public interface ImmutablePumpSystem
    {
        /// <summary>Gets the flow rate [m3/s]</summary>
        double TotalFlowRate { get; }

        /// <summary>Returns the electric consumption [kW]</summary>
        double GetElectricConsumption();
    }

    /// <summary>
    /// Pump whose power follows its flow
    /// </summary>
    public class Pump : ImmutablePumpSystem
    {
        /// <summary>Total efficiency [-]</summary>
        private const double EFFICIENCY = 0.6;

        /// <summary>Gets the design flow rate [m3/s]</summary>
        internal double DesignFlowRate { get; private set; }

        private double designPower;

        /// <summary>Gets the flow rate [m3/s]</summary>
        public double TotalFlowRate { get; private set; }

        /// <summary>Creates a pump from its design flow rate [m3/s] and pressure [kPa]</summary>
        public Pump(double designFlowRate, double pressure)
        {
            this.DesignFlowRate = designFlowRate;
            this.designPower = designFlowRate * pressure / EFFICIENCY;
        }

        /// <summary>Sets the flow rate [m3/s]</summary>
        internal void SetFlowRate(double flowRate)
        {
            this.TotalFlowRate = flowRate;
        }

        /// <summary>Returns the electric consumption [kW]</summary>
        public double GetElectricConsumption()
        {
            return this.designPower * this.TotalFlowRate / this.DesignFlowRate;
        }
    }

    /// <summary>
    /// Fan whose power follows its flow
    /// </summary>
    public class Fan : Pump
    {
        /// <summary>Creates a fan from its design flow rate [m3/s] and pressure [kPa]</summary>
        public Fan(double designFlowRate, double pressure) : base(designFlowRate, pressure)
        {
        }
    }
}

namespace Popolo.HVAC.HeatSource
{
    /// <summary>
    /// One unit of air-source modular chillers whose state can be read but not changed
    /// </summary>
    public interface ImmutableAirHeatSourceModularChillers
    {
        /// <summary>Gets the electric consumption of one running module [kW]</summary>
        double ElectricConsumption { get; }

        /// <summary>Gets the number of running modules</summary>
        int OperatingNumber { get; }

        /// <summary>Gets the cooling load of the unit [kW]</summary>
        double CoolingLoad { get; }

        /// <summary>Gets the heating load of the unit [kW]</summary>
        double HeatingLoad { get; }
    }

    /// <summary>
    /// One unit of air-source modular chillers (heat pumps)
    /// </summary>
    public class AirHeatSourceModularChillers : ImmutableAirHeatSourceModularChillers
    {
        /// <summary>Change of COP per degree of outdoor temperature [1/K]</summary>
        private const double COP_SLOPE = 0.025;

        private int moduleNumber;
        private double coolingCapacity, heatingCapacity, coolingCOP, heatingCOP;

        /// <summary>Gets the electric consumption of one running module [kW]</summary>
        public double ElectricConsumption { get; private set; }

        /// <summary>Gets the number of running modules</summary>
        public int OperatingNumber { get; private set; }

        /// <summary>Gets the cooling load of the unit [kW]</summary>
        public double CoolingLoad { get; private set; }

        /// <summary>Gets the heating load of the unit [kW]</summary>
        public double HeatingLoad { get; private set; }

        /// <summary>
        /// Creates a unit from its number of modules, each module's cooling and heating capacity [kW]
        /// and its rated COPs (cooling at 35 C outdoors, heating at 7 C)
        /// </summary>
        public AirHeatSourceModularChillers(int moduleNumber, double coolingCapacity, double heatingCapacity, double coolingCOP, double heatingCOP)
        {
            this.moduleNumber = moduleNumber;
            this.coolingCapacity = coolingCapacity;
            this.heatingCapacity = heatingCapacity;
            this.coolingCOP = coolingCOP;
            this.heatingCOP = heatingCOP;
        }

        /// <summary>Returns the capacity of the unit [kW]</summary>
        internal double GetCapacity(bool isHeating)
        {
            return this.moduleNumber * (isHeating ? this.heatingCapacity : this.coolingCapacity);
        }

        /// <summary>Meets a load of the unit [kW] with as few modules as it takes</summary>
        internal void Update(bool isHeating, double load, double outdoorTemperature)
        {
            this.OperatingNumber = (int)Math.Ceiling(load / (GetCapacity(isHeating) / this.moduleNumber));
            // The COP rises as the outdoor air gets cooler in cooling and warmer in heating.
            double cop = isHeating
                ? this.heatingCOP * (1 + COP_SLOPE * (outdoorTemperature - 7))
                : this.coolingCOP * (1 + COP_SLOPE * (35 - outdoorTemperature));
            this.ElectricConsumption = this.OperatingNumber == 0 ? 0 : load / this.OperatingNumber / cop;
            this.CoolingLoad = isHeating ? 0 : load;
            this.HeatingLoad = isHeating ? load : 0;
        }
    }

    /// <summary>
    /// Direct-fired absorption chiller-heater whose state can be read but not changed
    /// </summary>
    public interface ImmutableDirectFiredAbsorptionChiller
    {
        /// <summary>Gets the fuel consumption [MJ/s]</summary>
        double FuelConsumption { get; }

        /// <summary>Gets the electric consumption [kW]</summary>
        double ElectricConsumption { get; }

        /// <summary>Gets the cooling load [kW]</summary>
        double CoolingLoad { get; }

        /// <summary>Gets the heating load [kW]</summary>
        double HeatingLoad { get; }
    }

    /// <summary>
    /// Direct-fired absorption chiller-heater
    /// </summary>
    public class DirectFiredAbsorptionChiller : ImmutableDirectFiredAbsorptionChiller
    {
        /// <summary>Auxiliary electric consumption per capacity while running [kW/kW]</summary>
        private const double AUXILIARY_POWER_RATE = 0.005;

        private double coolingCOP, heatingEfficiency;

        /// <summary>Gets the cooling capacity [kW]</summary>
        internal double CoolingCapacity { get; private set; }

        /// <summary>Gets the heating capacity [kW]</summary>
        internal double HeatingCapacity { get; private set; }

        /// <summary>Gets the fuel consumption [MJ/s]</summary>
        public double FuelConsumption { get; private set; }

        /// <summary>Gets the electric consumption [kW]</summary>
        public double ElectricConsumption { get; private set; }

        /// <summary>Gets the cooling load [kW]</summary>
        public double CoolingLoad { get; private set; }

        /// <summary>Gets the heating load [kW]</summary>
        public double HeatingLoad { get; private set; }

        /// <summary>
        /// Creates a chiller-heater from its capacities [kW], cooling COP and heating efficiency
        /// </summary>
        public DirectFiredAbsorptionChiller(double coolingCapacity, double heatingCapacity, double coolingCOP, double heatingEfficiency)
        {
            this.CoolingCapacity = coolingCapacity;
            this.HeatingCapacity = heatingCapacity;
            this.coolingCOP = coolingCOP;
            this.heatingEfficiency = heatingEfficiency;
        }

        /// <summary>Meets a load [kW] up to the capacity and returns the load met [kW]</summary>
        internal double Update(bool isHeating, double load)
        {
            double capacity = isHeating ? this.HeatingCapacity : this.CoolingCapacity;
            load = Math.Min(load, capacity);
            this.FuelConsumption = load / (isHeating ? this.heatingEfficiency : this.coolingCOP) / 1000;
            this.ElectricConsumption = 0 < load ? AUXILIARY_POWER_RATE * capacity : 0;
            this.CoolingLoad = isHeating ? 0 : load;
            this.HeatingLoad = isHeating ? load : 0;
            return load;
        }
    }

    /// <summary>
    /// Open cooling tower
    /// </summary>
    public class CoolingTower
    {
        /// <summary>Fan power per rejected heat [kW/kW]</summary>
        private const double FAN_POWER_RATE = 0.01;
        /// <summary>Latent heat of evaporation [kJ/kg]</summary>
        private const double LATENT_HEAT = 2450;
        /// <summary>Concentration ratio of the circulating water [-]</summary>
        private const double CONCENTRATION_RATIO = 4;

        /// <summary>Gets the electric consumption [kW]</summary>
        public double ElectricConsumption { get; private set; }

        /// <summary>Gets the make-up water, evaporation and blow-down [g/s]</summary>
        public double WaterConsumption { get; private set; }

        /// <summary>Gets the blow-down water [g/s]</summary>
        public double BlowDownWater { get; private set; }

        /// <summary>Rejects heat [kW]</summary>
        internal void Update(double heat)
        {
            double evaporation = 1000 * heat / LATENT_HEAT;
            this.BlowDownWater = evaporation / (CONCENTRATION_RATIO - 1);
            this.WaterConsumption = evaporation + this.BlowDownWater;
            this.ElectricConsumption = FAN_POWER_RATE * heat;
        }
    }
}

namespace Popolo.HVAC.SubSystem
{
    /// <summary>
    /// Controller of an AHU
    /// </summary>
    public class AHUController
    {
        private double designOutdoorAirFlowRate;

        /// <summary>Gets or sets the operating mode</summary>
        public AHUSystem.OperatingMode Mode { get; set; }

        /// <summary>Gets or sets the ratio of outdoor air to its design flow [-]</summary>
        public double OutdoorAirRatio { get; set; } = 1;

        /// <summary>Gets the outdoor-air flow [m3/s], 0 when stopped</summary>
        public double OutdoorAirFlowRate
        {
            get { return this.Mode == AHUSystem.OperatingMode.STOP ? 0 : this.designOutdoorAirFlowRate * this.OutdoorAirRatio; }
        }

        internal AHUController(double designOutdoorAirFlowRate)
        {
            this.designOutdoorAirFlowRate = designOutdoorAirFlowRate;
        }
    }

    /// <summary>
    /// Air handling unit serving the zones of one room
    /// </summary>
    public class AirHandlingUnit
    {
        /// <summary>Air density [kg/m3], specific heat [kJ/(kgK)] and latent heat of water [kJ/kg]</summary>
        private const double DENSITY = 1.2, SPECIFIC_HEAT = 1.006, LATENT_HEAT = 2501;
        /// <summary>Room set points in cooling and heating [C]</summary>
        private const double COOLING_SETPOINT = 26, HEATING_SETPOINT = 22;
        /// <summary>Room humidity in cooling (26 C, 50 %) and heating (22 C, 40 %) [kg/kg]</summary>
        private const double COOLING_HUMIDITY = 0.0105, HEATING_HUMIDITY = 0.0066;
        /// <summary>Supply-air temperature difference [K]</summary>
        private const double SUPPLY_DELTA_T = 10;
        /// <summary>Least supply-air flow of a VAV unit to its design flow [-]</summary>
        private const double MIN_FLOW_RATIO = 0.4;
        /// <summary>Effectiveness of the heat-recovery regenerator [-]</summary>
        private const double REGENERATOR_EFFECTIVENESS = 0.6;

        private MultiRoom room;
        private bool isCAV, hasRegenerator;

        /// <summary>Gets the supply-air fan</summary>
        public Fan SupplyAirFan { get; private set; }

        /// <summary>Gets the return-air fan</summary>
        public Fan ReturnAirFan { get; private set; }

        /// <summary>Gets the humidifier's water consumption [g/s]</summary>
        public double WaterConsumption { get; private set; }

        /// <summary>Gets the design outdoor-air flow [m3/s]</summary>
        internal double DesignOutdoorAirFlowRate { get; private set; }

        /// <summary>Gets the cooling load of the coil [kW]</summary>
        internal double CoolingLoad { get; private set; }

        /// <summary>Gets the heating load of the coil [kW]</summary>
        internal double HeatingLoad { get; private set; }

        /// <summary>
        /// Creates an AHU for a room from its supply-air and outdoor-air flows [m3/s]
        /// </summary>
        public AirHandlingUnit(MultiRoom room, double supplyAirFlowRate, double outdoorAirFlowRate, bool isCAV, bool hasRegenerator)
        {
            this.room = room;
            this.DesignOutdoorAirFlowRate = outdoorAirFlowRate;
            this.isCAV = isCAV;
            this.hasRegenerator = hasRegenerator;
            this.SupplyAirFan = new Fan(supplyAirFlowRate, 1.0);
            this.ReturnAirFan = new Fan(supplyAirFlowRate, 0.5);
        }

        /// <summary>Meets the zones' loads and the outdoor air at the set point of the mode</summary>
        internal void Update(AHUController controller, BuildingThermalModel buildingModel)
        {
            this.CoolingLoad = this.HeatingLoad = this.WaterConsumption = 0;
            double flowRatio = 0;
            if (controller.Mode != AHUSystem.OperatingMode.STOP)
            {
                bool isCooling = controller.Mode == AHUSystem.OperatingMode.COOLING;
                double setpoint = isCooling ? COOLING_SETPOINT : HEATING_SETPOINT;
                double zoneLoad = 0;
                double waterGain = 0;
                foreach (Zone z in this.room.zones)
                {
                    zoneLoad += z.GetSensibleLoad(setpoint, buildingModel.SolAirTemperature) / 1000;
                    waterGain += z.WaterGain;
                }

                // Outdoor air, less what the regenerator recovers.
                double oaMass = DENSITY * controller.OutdoorAirFlowRate * (this.hasRegenerator ? 1 - REGENERATOR_EFFECTIVENESS : 1);
                double oaSensible = oaMass * SPECIFIC_HEAT * (buildingModel.OutdoorTemperature - setpoint);
                if (isCooling)
                {
                    double latent = LATENT_HEAT * (waterGain + oaMass * (buildingModel.OutdoorHumidity - COOLING_HUMIDITY));
                    this.CoolingLoad = Math.Max(0, Math.Max(0, zoneLoad) + oaSensible + Math.Max(0, latent));
                }
                else
                {
                    this.HeatingLoad = Math.Max(0, -zoneLoad - oaSensible);
                    this.WaterConsumption = 1000 * oaMass * Math.Max(0, HEATING_HUMIDITY - buildingModel.OutdoorHumidity);
                }

                // A CAV unit blows its design flow; a VAV unit follows the zones' sensible load.
                flowRatio = this.isCAV ? 1 : Math.Min(1, Math.Max(MIN_FLOW_RATIO,
                    Math.Abs(zoneLoad) / (DENSITY * SPECIFIC_HEAT * SUPPLY_DELTA_T * this.SupplyAirFan.DesignFlowRate)));
            }
            this.SupplyAirFan.SetFlowRate(flowRatio * this.SupplyAirFan.DesignFlowRate);
            this.ReturnAirFan.SetFlowRate(flowRatio * this.ReturnAirFan.DesignFlowRate);
        }
    }

    /// <summary>
    /// AHUs and their controllers
    /// </summary>
    public class AHUSystem : IAirConditioningSystemModel
    {
        /// <summary>Operating mode of an AHU</summary>
        public enum OperatingMode
        {
            STOP,
            COOLING,
            HEATING
        }

        /// <summary>Gets the controllers, one per AHU in the same order</summary>
        public AHUController[] Controllers { get; private set; }

        /// <summary>Gets the AHUs</summary>
        public AirHandlingUnit[] AHUs { get; private set; }

        /// <summary>Gets the cooling load of the coils in the current step [kW]</summary>
        public double CoolingLoad { get; private set; }

        /// <summary>Gets the heating load of the coils in the current step [kW]</summary>
        public double HeatingLoad { get; private set; }

        /// <summary>Creates the system from its AHUs; each gets a stopped controller</summary>
        public AHUSystem(AirHandlingUnit[] ahus)
        {
            this.AHUs = ahus;
            this.Controllers = new AHUController[ahus.Length];
            for (int i = 0; i < ahus.Length; i++)
                this.Controllers[i] = new AHUController(ahus[i].DesignOutdoorAirFlowRate);
        }

        /// <summary>Meets the loads of the building's current step</summary>
        public void Update(BuildingThermalModel buildingModel)
        {
            this.CoolingLoad = this.HeatingLoad = 0;
            for (int i = 0; i < this.AHUs.Length; i++)
            {
                this.AHUs[i].Update(this.Controllers[i], buildingModel);
                this.CoolingLoad += this.AHUs[i].CoolingLoad;
                this.HeatingLoad += this.AHUs[i].HeatingLoad;
            }
        }
    }

    /// <summary>
    /// Units of air-source modular chillers with their primary pumps
    /// </summary>
    public class AirHeatSourceModularChillersSystem
    {
        private AirHeatSourceModularChillers chillers;
        private int chillerNumber;

        /// <summary>Gets one unit; every running unit carries the same load</summary>
        public ImmutableAirHeatSourceModularChillers AirHeatSourceModularChillers { get { return this.chillers; } }

        /// <summary>Gets the number of running units</summary>
        public int OperatingChillerNumber { get; private set; }

        /// <summary>Gets the primary chilled-water pump</summary>
        public Pump ChilledWaterPump { get; private set; }

        /// <summary>Gets the primary hot-water pump</summary>
        public Pump HotWaterPump { get; private set; }

        /// <summary>Creates the system from one unit and the number of identical units</summary>
        public AirHeatSourceModularChillersSystem(AirHeatSourceModularChillers chillers, int chillerNumber)
        {
            this.chillers = chillers;
            this.chillerNumber = chillerNumber;
            this.ChilledWaterPump = HeatSourceSystemModel.MakePrimaryPump(chillerNumber * chillers.GetCapacity(false));
            this.HotWaterPump = HeatSourceSystemModel.MakePrimaryPump(chillerNumber * chillers.GetCapacity(true));
        }

        /// <summary>Meets a load [kW] up to the capacity with as few units as it takes; returns the load met [kW]</summary>
        internal double Update(bool isHeating, double load, double outdoorTemperature)
        {
            double unitCapacity = this.chillers.GetCapacity(isHeating);
            load = Math.Min(load, this.chillerNumber * unitCapacity);
            this.OperatingChillerNumber = (int)Math.Ceiling(load / unitCapacity);
            this.chillers.Update(isHeating, this.OperatingChillerNumber == 0 ? 0 : load / this.OperatingChillerNumber, outdoorTemperature);
            Pump pump = isHeating ? this.HotWaterPump : this.ChilledWaterPump;
            this.ChilledWaterPump.SetFlowRate(0);
            this.HotWaterPump.SetFlowRate(0);
            pump.SetFlowRate(pump.DesignFlowRate * this.OperatingChillerNumber / this.chillerNumber);
            return load;
        }
    }

    /// <summary>
    /// Direct-fired absorption chiller-heater with its pumps and cooling tower
    /// </summary>
    public class DirectFiredAbsorptionChillerSystem
    {
        private DirectFiredAbsorptionChiller chiller;

        /// <summary>Gets the chiller-heater</summary>
        public ImmutableDirectFiredAbsorptionChiller DirectFiredAbsorptionChiller { get { return this.chiller; } }

        /// <summary>Gets the primary chilled-water pump</summary>
        public Pump ChilledWaterPump { get; private set; }

        /// <summary>Gets the primary hot-water pump</summary>
        public Pump HotWaterPump { get; private set; }

        /// <summary>Gets the cooling-water pump</summary>
        public Pump CoolingWaterPump { get; private set; }

        /// <summary>Gets the cooling tower</summary>
        public CoolingTower CoolingTower { get; private set; }

        /// <summary>Creates the system around a chiller-heater; its cooling water carries the rated heat rejection</summary>
        public DirectFiredAbsorptionChillerSystem(DirectFiredAbsorptionChiller chiller)
        {
            this.chiller = chiller;
            this.ChilledWaterPump = HeatSourceSystemModel.MakePrimaryPump(chiller.CoolingCapacity);
            this.HotWaterPump = HeatSourceSystemModel.MakePrimaryPump(chiller.HeatingCapacity);
            this.CoolingWaterPump = HeatSourceSystemModel.MakePrimaryPump(2 * chiller.CoolingCapacity);
            this.CoolingTower = new CoolingTower();
        }

        /// <summary>Meets a load [kW] up to the capacity; returns the load met [kW]</summary>
        internal double Update(bool isHeating, double load)
        {
            load = this.chiller.Update(isHeating, load);
            bool isRunning = 0 < load;
            this.ChilledWaterPump.SetFlowRate(isRunning && !isHeating ? this.ChilledWaterPump.DesignFlowRate : 0);
            this.HotWaterPump.SetFlowRate(isRunning && isHeating ? this.HotWaterPump.DesignFlowRate : 0);
            this.CoolingWaterPump.SetFlowRate(isRunning && !isHeating ? this.CoolingWaterPump.DesignFlowRate : 0);
            // In cooling the tower rejects the heat taken from the water and the fuel's heat.
            this.CoolingTower.Update(isHeating ? 0 : load + 1000 * this.chiller.FuelConsumption);
            return load;
        }
    }

    /// <summary>
    /// Heat source: air-source chillers first, the absorption chiller-heater for the rest, and the
    /// secondary pumps
    /// </summary>
    public class HeatSourceSystemModel
    {
        /// <summary>Operating mode</summary>
        public enum OperatingMode
        {
            SHUTOFF,
            COOLING,
            HEATING
        }

        /// <summary>Volumetric heat capacity of water [kJ/(m3K)]</summary>
        private const double WATER_HEAT_CAPACITY = 4186;
        /// <summary>Design temperature difference of the water [K]</summary>
        private const double DESIGN_DELTA_T = 5;
        /// <summary>Least secondary flow to its design flow [-]</summary>
        private const double MIN_FLOW_RATIO = 0.2;
        /// <summary>Pump pressure of the primary and of the secondary circuits [kPa]</summary>
        private const double PRIMARY_PRESSURE = 150, SECONDARY_PRESSURE = 250;

        private AirHeatSourceModularChillersSystem ahpSystem;
        private DirectFiredAbsorptionChillerSystem arSystem;
        private Pump chilledWaterPumpSystem, hotWaterPumpSystem;

        /// <summary>Gets or sets the operating mode</summary>
        public OperatingMode Mode { get; set; }

        /// <summary>Gets the date and time of the current step</summary>
        public DateTime CurrentDateTime { get; internal set; }

        /// <summary>Gets the secondary chilled-water pumps</summary>
        public ImmutablePumpSystem ChilledWaterPumpSystem { get { return this.chilledWaterPumpSystem; } }

        /// <summary>Gets the secondary hot-water pumps</summary>
        public ImmutablePumpSystem HotWaterPumpSystem { get { return this.hotWaterPumpSystem; } }

        /// <summary>Gets the chilled-water bypass flow [kg/s]</summary>
        public double ChilledWaterBypassFlowRate { get; private set; }

        /// <summary>Gets the hot-water bypass flow [kg/s]</summary>
        public double HotWaterBypassFlowRate { get; private set; }

        internal double ChilledWaterSupplyTemperatureSetpoint { get; set; }
        internal double HotWaterSupplyTemperatureSetpoint { get; set; }
        internal double ChilledWaterSupplyTemperature { get; private set; }
        internal double ChilledWaterReturnTemperature { get; private set; }
        internal double HotWaterSupplyTemperature { get; private set; }
        internal double HotWaterReturnTemperature { get; private set; }

        /// <summary>Creates the heat source; the secondary pumps carry both systems' capacity</summary>
        public HeatSourceSystemModel(AirHeatSourceModularChillersSystem ahpSystem, DirectFiredAbsorptionChillerSystem arSystem)
        {
            this.ahpSystem = ahpSystem;
            this.arSystem = arSystem;
            this.chilledWaterPumpSystem = new Pump(ahpSystem.ChilledWaterPump.DesignFlowRate + arSystem.ChilledWaterPump.DesignFlowRate, SECONDARY_PRESSURE);
            this.hotWaterPumpSystem = new Pump(ahpSystem.HotWaterPump.DesignFlowRate + arSystem.HotWaterPump.DesignFlowRate, SECONDARY_PRESSURE);
        }

        /// <summary>Makes a primary pump for a capacity [kW] at the design temperature difference</summary>
        internal static Pump MakePrimaryPump(double capacity)
        {
            return new Pump(capacity / (WATER_HEAT_CAPACITY * DESIGN_DELTA_T), PRIMARY_PRESSURE);
        }

        /// <summary>Meets the coils' cooling or heating load [kW], as the mode says</summary>
        internal void Update(double coolingLoad, double heatingLoad, double outdoorTemperature)
        {
            bool isHeating = this.Mode == OperatingMode.HEATING;
            double load = this.Mode == OperatingMode.COOLING ? coolingLoad : (isHeating ? heatingLoad : 0);

            double served = this.ahpSystem.Update(isHeating, load, outdoorTemperature);
            served += this.arSystem.Update(isHeating, load - served);

            // The secondary pumps carry the load at the design temperature difference, down to a
            // least flow; the primary flow beyond it bypasses.
            Pump secondary = isHeating ? this.hotWaterPumpSystem : this.chilledWaterPumpSystem;
            this.chilledWaterPumpSystem.SetFlowRate(0);
            this.hotWaterPumpSystem.SetFlowRate(0);
            double flow = load <= 0 ? 0 : Math.Min(secondary.DesignFlowRate,
                Math.Max(MIN_FLOW_RATIO * secondary.DesignFlowRate, load / (WATER_HEAT_CAPACITY * DESIGN_DELTA_T)));
            secondary.SetFlowRate(flow);
            double primary = isHeating
                ? this.ahpSystem.HotWaterPump.TotalFlowRate + this.arSystem.HotWaterPump.TotalFlowRate
                : this.ahpSystem.ChilledWaterPump.TotalFlowRate + this.arSystem.ChilledWaterPump.TotalFlowRate;
            double bypass = 1000 * Math.Max(0, primary - flow);
            this.ChilledWaterBypassFlowRate = isHeating ? 0 : bypass;
            this.HotWaterBypassFlowRate = isHeating ? bypass : 0;

            // The return carries the load; the supply leaves the set point only by the load not met.
            double returnDelta = flow <= 0 ? 0 : load / (WATER_HEAT_CAPACITY * flow);
            double supplyDelta = flow <= 0 ? 0 : (load - served) / (WATER_HEAT_CAPACITY * flow);
            this.ChilledWaterSupplyTemperature = this.ChilledWaterSupplyTemperatureSetpoint + (isHeating ? 0 : supplyDelta);
            this.ChilledWaterReturnTemperature = this.ChilledWaterSupplyTemperatureSetpoint + (isHeating ? 0 : returnDelta);
            this.HotWaterSupplyTemperature = this.HotWaterSupplyTemperatureSetpoint - (isHeating ? supplyDelta : 0);
            this.HotWaterReturnTemperature = this.HotWaterSupplyTemperatureSetpoint - (isHeating ? returnDelta : 0);
        }
    }
}
