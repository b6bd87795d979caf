/*
 * Runs one of four building simulation experiments, chosen by the first command-line argument, and
 * writes the results as CSV. Two experiments sample tenant move-in and move-out processes: one
 * measures vacancy ratios over a parameter grid, and one measures how many staff are present at
 * each hour of the day. One runs a single deterministic year of the HVAC model with recorded
 * weather. The Monte Carlo mode reads setting.ini and sets the static flags and year count. It
 * then runs seeded cases in parallel. Each case appends one row per result file through
 * outputResult, which retries until the append succeeds.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Popolo.HVAC;
using Popolo.ThermalLoad;
using Popolo.Weather;
using Popolo.HVAC.SubSystem;
using Popolo.HVAC.HeatSource;
using Popolo.HVAC.Circuit;
using Popolo;
using Popolo.Numerics;
using Popolo.BuildingOccupant;
using Popolo.Electric;

namespace DDCF
{
    class Program
    {
        const bool MONTHLY_OUTPUT = false;

        /// <summary>
        /// Number of simulated years per Monte Carlo case. setting.ini overwrites it before any
        /// case starts, and it sizes every monthly result array (12 per year).
        /// </summary>
        static uint YEARS = 1;

        /// <summary>
        /// Set from setting.ini; only the exact value "1" turns this on. When off,
        /// performSingleDDCFCase skips the warm-up week and all HVAC updates, so the electricity,
        /// gas and HVAC water totals stay zero.
        /// </summary>
        static bool CALC_ENERGY = true;

        /// <summary>
        /// When set, flush water is computed once a day and added to both the water and sewage
        /// totals.
        /// </summary>
        static bool CALC_FLUSH = false;

        /// <summary>
        /// When set, hourly PV output is summed into the monthly pvPower array.
        /// </summary>
        static bool CALC_PVPNL = false;

        static void Main(string[] args)
        {
            // testStandardCase writes Shift_JIS.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // With no arguments the vacancy test runs. "standard" also needs args[1] as the output
            // path. Any other argument does nothing.
            if (args.Length == 0)
                testVacancyRate();
            else if (args[0] == "24hour")
                test24HourRate();
            else if (args[0] == "standard")
                testStandardCase(args[1]);
            else if (args[0] == "ddcf")
                PerformDDCF();
            return;
        }

        /// <summary>
        /// Sweeps 9 search-month averages, 3 deviations and 9 leaving probabilities, which gives
        /// 243 cases. Each case draws 15000 tenant processes of 240 months and records the fraction
        /// of months whose value is 0.
        /// </summary>
        static void testVacancyRate()
        {
            int[] schMonth = new int[] { 2, 4, 6, 8, 10, 12, 14, 16, 18 };
            int[] devMonth = new int[] { 16, 25, 36 };
            double[] temProv = new double[] { 0.1, 0.15, 0.2, 0.25, 0.3, 0.35, 0.4, 0.45, 0.5 };

            //シミュレーション数
            int sTotal = schMonth.Length * devMonth.Length * temProv.Length;

            // Every case owns one slot of this preallocated jagged array, so parallel cases never
            // write to the same element.
            double[][][][] vacRates = new double[schMonth.Length][][][];
            for (int i = 0; i < schMonth.Length; i++)
            {
                vacRates[i] = new double[devMonth.Length][][];
                for (int j = 0; j < devMonth.Length; j++)
                {
                    vacRates[i][j] = new double[temProv.Length][];
                    for (int k = 0; k < temProv.Length; k++)
                        vacRates[i][j][k] = new double[15000];
                }
            }

            //乱数発生器
            MersenneTwister mt = new MersenneTwister(1);
            // All seeds are drawn in sequence from a fixed seed before the parallel loops start.
            // Because of this, results do not depend on thread scheduling.
            uint[] seeds = new uint[sTotal];
            for (int i = 0; i < seeds.Length; i++)
                seeds[i] = mt.Next();

            Parallel.For(0, schMonth.Length, schIndex =>
            {
                Parallel.For(0, devMonth.Length, devIndex =>
                {
                    Parallel.For(0, temProv.Length, temIndex =>
                    {
                        Console.WriteLine("Case:" + schIndex + "-" + devIndex + "-" + temIndex);

                        // Each case takes its own seed, whichever thread runs it.
                        int cNum = (schIndex * devMonth.Length + devIndex) * temProv.Length + temIndex;
                        TenantProcess TP = new TenantProcess(seeds[cNum]);

                        lock(schMonth)
                            TP.SearchingMonth_Average = schMonth[schIndex];
                        lock(devMonth)
                            TP.SearchingMonth_Deviation = devMonth[devIndex];
                        lock(temProv)
                            TP.TermLeavingProbability = temProv[temIndex];

                        // All 15000 samples reuse one TenantProcess, so each sample continues from
                        // the generator state the previous one left behind.
                        for (int i = 0; i < 15000; i++)
                        {
                            int[] process = TP.MakeProcess(12 * 20, 0);
                            // s counts the months whose value is 0. For example, 60 such months
                            // out of 240 give a ratio of 0.25.
                            double s = 0;
                            for (int k = 0; k < process.Length; k++)
                                if (process[k] == 0)
                                    s++;

                            lock (vacRates)
                                vacRates[schIndex][devIndex][temIndex][i] = s / (12 * 20);
                        }

                    });
                });
            });

            // Rows are grouped by deviation, then search months, then leaving probability. Each
            // row holds a label, the three parameters and the 15000 ratios.
            using (StreamWriter sw = new StreamWriter("VacaancyTest.csv"))
            {
                for(int j = 0; j < devMonth.Length; j++)
                {
                    for (int i = 0; i < schMonth.Length; i++)
                    {
                        for (int k = 0; k < temProv.Length; k++)
                        {
                            sw.Write("Case:," + schMonth[i] + "," + devMonth[j] + "," + temProv[k]);
                            for (int l = 0; l < 15000; l++)
                                sw.Write("," + vacRates[i][j][k][l]);
                            sw.WriteLine();
                        }
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Runs 5000 cases, at most 4 at a time. Each case simulates 12 tenant slots hour by hour
        /// from the start of 2000 until January 2020. On weekdays it adds up the staying workers
        /// per hour of day, then appends one normalised row per case to test24Hour.csv.
        /// </summary>
        private static void test24HourRate()
        {
            if (File.Exists("test24Hour.csv"))
                File.Delete("test24Hour.csv");

            if (File.Exists("test24Hour2.csv"))
                File.Delete("test24Hour2.csv");

            //乱数発生器
            MersenneTwister mt = new MersenneTwister(1);
            uint[] seeds = new uint[5000];
            for (int i = 0; i < seeds.Length; i++)
                seeds[i] = mt.Next();

            ParallelOptions parallelOptions = new ParallelOptions();
            parallelOptions.MaxDegreeOfParallelism = 4;

            Parallel.For(0, 5000, parallelOptions, cNum =>
            {
                Console.WriteLine("Case:" + cNum);
                MersenneTwister mt2;
                // This per-case generator drives the tenant process seed, the industry choices and
                // every tenant's own behaviour, so a case depends only on its seed.
                lock(seeds)
                    mt2 = new MersenneTwister(seeds[cNum]);
                OfficeTenant[] tenants = new OfficeTenant[12];

                int[][] schedule = new int[12][];
                TenantProcess TP = new TenantProcess(mt2.Next());
                TP.SearchingMonth_Average = 8;
                TP.SearchingMonth_Deviation = 36;
                TP.TermLeavingProbability = 0.4;
                // Each slot gets 240 monthly values. A value of 0 means the slot is empty that
                // month.
                for (int i = 0; i < 12; i++)
                    schedule[i] = TP.MakeProcess(12 * 20, 0);

                // Starting at -1 makes every slot differ from its first scheduled value, so every
                // slot is set up in January 2000.
                int[] tenantsStayNum = new int[12];
                for (int i = 0; i < 12; i++)
                    tenantsStayNum[i] = -1;

                int calcCount = 0;
                int month = 0;
                int day = 0;
                // mCount starts at -1 so the first month change gives index 0. Twenty years give
                // indices 0 to 239, which matches the 12 * 20 schedule length. The loop exits at
                // January 2020, before the index would reach 240.
                int mCount = -1;
                //在席人数
                int[] staffSum = new int[24];

                DateTime DT = new DateTime(2000, 1, 1, 0, 0, 0);
                while (true)
                {
                    if (DT.Month != month)
                    {
                        month = DT.Month;
                        // Reaching January 2020 ends the case. The accumulated hourly sums are
                        // written before the loop breaks.
                        if (DT.Year == 2020)
                        {
                            // Cases append to the same file in parallel. Any exception during the
                            // write is swallowed and the write is retried until it completes.
                            while (true)
                            {
                                StreamWriter sw = null;
                                try
                                {
                                    sw = new StreamWriter("test24Hour.csv", true);
                                    sw.Write(cNum);
                                    for (int i = 0; i < staffSum.Length; i++)
                                        sw.Write("," + (staffSum[i] / (calcCount * 600.0 * 12.0)));
                                    sw.WriteLine();
                                    break;
                                }
                                catch
                                { }
                                finally
                                {
                                    if (sw != null)
                                        sw.Close();
                                }
                            }
                            break;
                        }

                        mCount++;
                        for (int i = 0; i < tenantsStayNum.Length; i++)
                        {
                            // A slot is rebuilt only when its scheduled value changes. A value of
                            // 0 empties it; any other value creates a new tenant.
                            if (tenantsStayNum[i] != schedule[i][mCount])
                            {
                                tenantsStayNum[i] = schedule[i][mCount];
                                if (schedule[i][mCount] == 0)
                                {
                                    tenants[i] = null;
                                    continue;
                                }
                                // Flooring a uniform draw times 8 gives an integer from 0 to 7,
                                // which is cast to the industry category.
                                OfficeTenant.CategoryOfIndustry cIndustry = (OfficeTenant.CategoryOfIndustry)(int)Math.Floor((mt2.NextDouble() * 8));
                                tenants[i] = new OfficeTenant(cIndustry, 600, OfficeWorker.DaysOfWeek.ALLWEEK, mt2);
                            }
                        }
                    }

                    // On a new day each occupied tenant rebuilds its daily schedule. Weekdays are
                    // counted here so they can serve as the divisor of the average.
                    if (DT.Day != day)
                    {
                        day = DT.Day;

                        //日付が変わったので各テナントの日スケジュールを更新する
                        for (int i = 0; i < tenants.Length; i++)
                            if (tenants[i] != null)
                                tenants[i].UpdateDailySchedule(DT);

                        if (DT.DayOfWeek != System.DayOfWeek.Saturday && DT.DayOfWeek != System.DayOfWeek.Sunday)
                            calcCount++;
                    }

                    // Weekend hours are skipped completely, so staffSum and calcCount cover the
                    // same set of days.
                    if (DT.DayOfWeek != System.DayOfWeek.Saturday && DT.DayOfWeek != System.DayOfWeek.Sunday)
                    {
                        //出勤時間中ならば、各テナントの状態を更新する
                        for (int i = 0; i < tenants.Length; i++)
                        {
                            if (tenants[i] != null)
                            {
                                tenants[i].UpdateStatus(DT);
                                staffSum[DT.Hour] += (int)tenants[i].StayWorkerNumber;
                            }
                        }
                    }

                    DT = DT.AddHours(1);
                }
            });

            return;
        }

        /// <summary>
        /// 標準ケースをテスト用にシミュレーション
        /// </summary>
        /// <param name="outputFile"></param>
        private static void testStandardCase(string outputFile)
        {
            //モデルの構築
            BuildingThermalModel buildingModel;
            AHUSystem ahuSystem;
            // Builds the building model and the AHU system; the two boolean arguments are passed
            // through to SHASE_SimulationTest. The method then runs a one-month warm-up followed
            // by a full year, writing one CSV row per hour.
            SHASE_SimulationTest.MakeAHUSystem(out buildingModel, out ahuSystem, false, true);

            //Weather
            Sun sun = new Sun(Sun.City.TOKYO);

            //熱源機器の生成とシステム化
            HeatSourceSystemModel hSys;
            AirHeatSourceModularChillersSystem ahSys;
            DirectFiredAbsorptionChillerSystem arSys;
            SHASE_SimulationTest.MakeHeatSourceSystem(out hSys, out ahSys, out arSys);

            //空調システム全体系の設定
            HVACSystemModel airConditioningSystemModel = new HVACSystemModel(buildingModel, new IAirConditioningSystemModel[] { ahuSystem }, hSys);
            airConditioningSystemModel.ChilledWaterSupplyTemperatureSetpoint = 7;
            airConditioningSystemModel.HotWaterSupplyTemperatureSetpoint = 50;

            //早めの冷房OFF
            airConditioningSystemModel.SetACFactor(0, 1);

            double[] temperature, absoluteHumidity, horizontalRadiation, directNormalRadiation, nightSkyRadiation;
            // The arrays are read with indices from 0 to 8759, so the file must supply at least
            // 8760 hourly values.
            SHASE_SimulationTest.LoadWeatherData("3639999.has",
                                            out temperature, out absoluteHumidity, out directNormalRadiation, out horizontalRadiation, out nightSkyRadiation);
            //csvファイルを開く
            using (StreamWriter sw = new StreamWriter(outputFile, false, Encoding.GetEncoding("Shift_JIS")))
            {
                // The header is written with Shift_JIS encoding, which Main registers.
                sw.Write(",,外気乾球温度,外気絶対湿度,法線面直達日射,水平面全天日射,夜間放射");
                sw.Write(", 冷水往温度, 冷水還温度, 温水往温度, 温水還温度");
                sw.Write(", AHP電力, AHP冷水ポンプ電力, AHP温水ポンプ電力, AHP冷却, AHP加熱, AHP台数");
                sw.Write(", ARガス, AR電力, AR冷水ポンプ電力, AR温水ポンプ電力");
                sw.Write(", AR冷却水ポンプ電力, AR冷却塔電力, AR冷却, AR加熱");
                sw.Write(", 冷水二次ポンプ電力, 温水二次ポンプ電力");
                sw.Write(", 二次側冷水流量, 二次側温水流量, 冷水バイパス流量, 温水バイパス流量");
                sw.Write(", AHUファン動力");
                sw.WriteLine();

                //まずは1ヶ月助走
                DateTime time = new DateTime(2006, 12, 1, 0, 0, 0);
                // The warm-up replays the last 744 hours (31 days) of the weather data with
                // December timestamps. It brings the model state to a settled point before
                // January, and nothing from it is written. For example, i = 0 reads index 8016.
                for (int i = 0; i < 744; i++)
                {
                    sun.SetGlobalHorizontalRadiation(horizontalRadiation[(8760 - 744) + i], directNormalRadiation[(8760 - 744) + i]);
                    // The sun position is evaluated at the middle of each hourly step.
                    sun.Update(time.AddMinutes(30));
                    airConditioningSystemModel.UpdateOutdoorCondition(time, sun, temperature[(8760 - 744) + i], absoluteHumidity[(8760 - 744) + i], nightSkyRadiation[(8760 - 744) + i]);

                    //AHUの起動設定
                    SHASE_SimulationTest.ControlAHUSystem(buildingModel, ahuSystem);

                    //熱源機器の起動設定
                    SHASE_SimulationTest.ControlHeatSourceSystem(hSys);

                    airConditioningSystemModel.Update();

                    time = time.AddHours(1);
                }

                // 2006 is not a leap year, so 8760 steps cover exactly January 1 to December 31.
                time = new DateTime(2006, 1, 1, 0, 0, 0);
                for (int i = 0; i < 8760; i++)
                {
                    sun.SetGlobalHorizontalRadiation(horizontalRadiation[i], directNormalRadiation[i]);
                    sun.Update(time.AddMinutes(30));
                    airConditioningSystemModel.UpdateOutdoorCondition(time, sun, temperature[i], absoluteHumidity[i], nightSkyRadiation[i]);

                    //AHUの起動設定
                    SHASE_SimulationTest.ControlAHUSystem(buildingModel, ahuSystem);

                    //熱源機器の起動設定
                    SHASE_SimulationTest.ControlHeatSourceSystem(hSys);

                    airConditioningSystemModel.Update();

                    sw.Write(time.ToShortDateString() + "," + time.ToShortTimeString());
                    sw.Write("," + temperature[i] + "," + absoluteHumidity[i] + "," + directNormalRadiation[i]
                        + "," + horizontalRadiation[i] + "," + nightSkyRadiation[i]);

                    sw.Write("," + airConditioningSystemModel.ChilledWaterSupplyTemperature +
                        "," + airConditioningSystemModel.ChilledWaterReturnTemperature +
                        "," + airConditioningSystemModel.HotWaterSupplyTemperature +
                        "," + airConditioningSystemModel.HotWaterReturnTemperature);

                    ImmutableAirHeatSourceModularChillers modularChillers = ahSys.AirHeatSourceModularChillers;
                    // The modular chiller column is power per unit multiplied by the operating
                    // unit count.
                    sw.Write("," + modularChillers.ElectricConsumption * modularChillers.OperatingNumber +
                        "," + ahSys.ChilledWaterPump.GetElectricConsumption() +
                        "," + ahSys.HotWaterPump.GetElectricConsumption() +
                        "," + modularChillers.CoolingLoad +
                        "," + modularChillers.HeatingLoad +
                        "," + ahSys.OperatingChillerNumber);

                    ImmutableDirectFiredAbsorptionChiller dFiredAbsorptionChiller
                        = arSys.DirectFiredAbsorptionChiller;
                    sw.Write("," + dFiredAbsorptionChiller.FuelConsumption +
                        "," + dFiredAbsorptionChiller.ElectricConsumption +
                        "," + arSys.ChilledWaterPump.GetElectricConsumption() +
                        "," + arSys.HotWaterPump.GetElectricConsumption() +
                        "," + arSys.CoolingWaterPump.GetElectricConsumption() +
                        "," + arSys.CoolingTower.ElectricConsumption +
                        "," + dFiredAbsorptionChiller.CoolingLoad +
                        "," + dFiredAbsorptionChiller.HeatingLoad);

                    ImmutablePumpSystem chPump = hSys.ChilledWaterPumpSystem;
                    ImmutablePumpSystem hwPump = hSys.HotWaterPumpSystem;

                    sw.Write("," + chPump.GetElectricConsumption() +
                        "," + hwPump.GetElectricConsumption() +
                        "," + (chPump.TotalFlowRate * 1000) +
                        "," + (hwPump.TotalFlowRate * 1000) +
                        "," + hSys.ChilledWaterBypassFlowRate +
                        "," + hSys.HotWaterBypassFlowRate);

                    double fanPower = 0;
                    // Fan power is the sum of the supply and return fans over every AHU.
                    for (int k = 0; k < ahuSystem.AHUs.Length; k++)
                        fanPower +=
                            ahuSystem.AHUs[k].SupplyAirFan.GetElectricConsumption()
                            + ahuSystem.AHUs[k].ReturnAirFan.GetElectricConsumption();
                    sw.Write("," + fanPower);

                    sw.WriteLine();

                    // Prints the date at midnight as a progress indicator.
                    if (time.Hour == 0)
                        Console.WriteLine(time.ToShortDateString());

                    time = time.AddHours(1);
                }
            }

            return;
        }

        //モンテカルロシミュレーションを実施する
        private static void PerformDDCF()
        {
            //設定ファイルの取得
            int threadNumber;
            int mcNumber;
            int simstt;
            int simend;
            uint random_seed;

            // setting.ini must hold twelve lines in this fixed order. Each line's value is the
            // text after the first '=' and before the first ';'. A missing or malformed line
            // throws here. Flags are true only for the exact text "1".
            using (StreamReader sr = new StreamReader("setting.ini"))
            {
                threadNumber = int.Parse(sr.ReadLine().Split(new char[] { ';' })[0].Split(new char[] { '=' })[1]);
                random_seed = uint.Parse(sr.ReadLine().Split(new char[] { ';' })[0].Split(new char[] { '=' })[1]);
                YEARS = uint.Parse(sr.ReadLine().Split(new char[] { ';' })[0].Split(new char[] { '=' })[1]);
                mcNumber = int.Parse(sr.ReadLine().Split(new char[] { ';' })[0].Split(new char[] { '=' })[1]);
                simstt = int.Parse(sr.ReadLine().Split(new char[] { ';' })[0].Split(new char[] { '=' })[1]);
                simend = int.Parse(sr.ReadLine().Split(new char[] { ';' })[0].Split(new char[] { '=' })[1]);
                CALC_ENERGY = sr.ReadLine().Split(new char[] { ';' })[0].Split(new char[] { '=' })[1] == "1";
                CALC_FLUSH = sr.ReadLine().Split(new char[] { ';' })[0].Split(new char[] { '=' })[1] == "1";
                CALC_PVPNL = sr.ReadLine().Split(new char[] { ';' })[0].Split(new char[] { '=' })[1] == "1";
                SHASE_SimulationTest.IS_HIGHEFF_HSOURCE = sr.ReadLine().Split(new char[] { ';' })[0].Split(new char[] { '=' })[1] == "1";
                SHASE_SimulationTest.USE_REGENERATOR = sr.ReadLine().Split(new char[] { ';' })[0].Split(new char[] { '=' })[1] == "1";
                SHASE_SimulationTest.USE_CO2CNTRL = sr.ReadLine().Split(new char[] { ';' })[0].Split(new char[] { '=' })[1] == "1";
            }

            // Cases already run in parallel, so the model's internal parallel computation is
            // switched off.
            BuildingThermalModel.EnableParallelComputing = false;

            //結果ファイルがあれば削除
            if (File.Exists("DDCF_Tenant.csv"))
                File.Delete("DDCF_Tenant.csv");
            if (File.Exists("DDCF_Occupant.csv"))
                File.Delete("DDCF_Occupant.csv");
            if (File.Exists("DDCF_PV.csv"))
                File.Delete("DDCF_PV.csv");
            if (File.Exists("DDCF_Elec.csv"))
                File.Delete("DDCF_Elec.csv");
            if (File.Exists("DDCF_Gas.csv"))
                File.Delete("DDCF_Gas.csv");
            if (File.Exists("DDCF_Water.csv"))
                File.Delete("DDCF_Water.csv");
            if (File.Exists("DDCF_Sewage.csv"))
                File.Delete("DDCF_Sewage.csv");

            //メインとなる乱数発生器
            MersenneTwister mainMt = new MersenneTwister(random_seed);
            // Seeds are indexed by case number, so simend must not exceed mcNumber.
            uint[] seeds = new uint[mcNumber];
            for (int i = 0; i < seeds.Length; i++)
                seeds[i] = mainMt.Next();

            ParallelOptions parallelOptions = new ParallelOptions();
            parallelOptions.MaxDegreeOfParallelism = threadNumber;

            // Case numbers are handed out under a lock in the order iterations start, rather than
            // taken from cNum. For example, simstt 100 and simend 110 give case numbers 100 to
            // 109, each used once, and each with seeds[caseNumber].
            int indx = 0;
            Parallel.For(simstt, simend, parallelOptions, cNum =>
            {
                uint seed;
                int caseNumber;
                lock (seeds)
                {
                    caseNumber = indx + simstt;
                    seed = seeds[caseNumber];
                    indx++;
                }

                try
                {
                    // If a case throws, only an error line is printed, and the other cases
                    // continue.
                    performSingleDDCFCase(seed, caseNumber);
                }
                catch
                {
                    Console.WriteLine(caseNumber + ":Error");
                }
            });
        }

        //単一ケースを実行
        private static void performSingleDDCFCase(uint seed, int caseNumber)
        {
            // Simulates one Monte Carlo case. It builds the HVAC model, generates random weather,
            // assigns tenants to rooms and builds their schedules, then steps hour by hour over
            // YEARS synthetic years while summing monthly results. Draws come in a fixed order
            // from generators derived from the seed, so one seed always reproduces the same case.
            if (File.Exists("debug.csv"))
                File.Delete("debug.csv");

            //3つの乱数発生器。
            MersenneTwister mt = new MersenneTwister(seed);
            // mtW only supplies weather seeds. mt feeds the tenant process seed, the schedule
            // offsets and the tenants' industries and generators.
            MersenneTwister mtW = new MersenneTwister(mt.Next());
            TenantProcess tenantProc = new TenantProcess(mt.Next());

            //モデルの構築
            BuildingThermalModel buildingModel;
            AHUSystem ahuSystem;
            SHASE_SimulationTest.MakeAHUSystem(out buildingModel, out ahuSystem, false, false);

            //Weather
            Sun sun = new Sun(Sun.City.TOKYO);

            //熱源機器の生成とシステム化
            HeatSourceSystemModel hSys;
            AirHeatSourceModularChillersSystem ahSys;
            DirectFiredAbsorptionChillerSystem arSys;
            SHASE_SimulationTest.MakeHeatSourceSystem(out hSys, out ahSys, out arSys);

            //空調システム全体系の設定
            HVACSystemModel airConditioningSystemModel = new HVACSystemModel(buildingModel, new IAirConditioningSystemModel[] { ahuSystem }, hSys);
            airConditioningSystemModel.ChilledWaterSupplyTemperatureSetpoint = 7;
            airConditioningSystemModel.HotWaterSupplyTemperatureSetpoint = 50;

            //早めの冷房OFF
            airConditioningSystemModel.SetACFactor(0, 1);

            //PV
            PhotovoltaicPanel panel = new PhotovoltaicPanel(1000,
                PhotovoltaicPanel.MountType.ON_SHINDOW,
                PhotovoltaicPanel.MaterialType.SILICON, 30);

            //ランダムに発生させた天候データ
            double[] temperature, absoluteHumidity, directNormalRadiation, horizontalRadiation, nightSkyRadiation;
            // This first weather set is used only by the warm-up week. The main loop generates a
            // new set each year.
            SHASE_SimulationTest.MakeWeatherData(mtW.Next(), out temperature, out absoluteHumidity, out directNormalRadiation, out horizontalRadiation, out nightSkyRadiation);

            //在室TLをセット。
            TenantLoad[] tenantLoads = new TenantLoad[12];
            for (int i = 0; i < tenantLoads.Length; i++)
                tenantLoads[i] = new TenantLoad(null);
            // Rooms come in groups of three. Rooms 3i and 3i+1 receive tenant loads 2i and 2i+1,
            // and room 3i+2 receives none. For example, i = 2 links rooms 6 and 7 to loads 4 and
            // 5. Every zone in a room shares the same load object.
            for (int i = 0; i < 6; i++)
            {
                for (int j = 0; j < buildingModel.MultiRoom[i * 3].ZoneNumber; j++)
                {
                    buildingModel.AddHeatGain(i * 3, j, tenantLoads[2 * i]);
                }
                for (int j = 0; j < buildingModel.MultiRoom[i * 3 + 1].ZoneNumber; j++)
                {
                    buildingModel.AddHeatGain(i * 3 + 1, j, tenantLoads[2 * i + 1]);
                }
            }

            //テナント入居過程を使った入退去スケジュールを作る
            int[][] schedule = new int[12][];
            tenantProc.SearchingMonth_Average = 8;
            tenantProc.SearchingMonth_Deviation = 36;
            tenantProc.TermLeavingProbability = 0.4;
            for (int i = 0; i < schedule.Length; i++)
            {
                int s;
                // 8% of slots get -1 as the second argument to MakeProcess. The rest get an
                // integer from 0 to 23.
                if (mt.NextDouble() < 0.08)
                    s = -1;
                else
                    s = (int)Math.Floor(24 * mt.NextDouble());    //その含有時間

                schedule[i] = tenantProc.MakeProcess(24 * YEARS, s);
            }

            // Starting at -1 forces every slot to be set up in the first month.
            int[] tenantsStayNum = new int[schedule.Length];
            for (int i = 0; i < tenantsStayNum.Length; i++)
                tenantsStayNum[i] = -1;

            // The warm-up runs the last 168 hours of the first weather set, with timestamps from
            // 2001-01-01.
            int nStt = 8760 - 24 * 7;
            DateTime DTime = new DateTime(2001, 1, 1, 0, 0, 0);

            //熱取得七日加算
            if (CALC_ENERGY)
            {
                for (int i = 0; i < (24 * 7); i++)
                {
                    sun.SetGlobalHorizontalRadiation(horizontalRadiation[nStt + i], directNormalRadiation[nStt + i]);
                    sun.Update(DTime.AddMinutes(30));
                    airConditioningSystemModel.UpdateOutdoorCondition(DTime, sun, temperature[nStt + i], absoluteHumidity[nStt + i], nightSkyRadiation[nStt + i]);

                    //AHUの起動設定
                    SHASE_SimulationTest.ControlAHUSystem(buildingModel, ahuSystem);

                    //熱源機器の起動設定
                    SHASE_SimulationTest.ControlHeatSourceSystem(hSys);

                    airConditioningSystemModel.Update();

                    DTime = DTime.AddHours(1);
                }
            }

            // calcCount indexes the current year's hourly weather. mCount counts months across all
            // years, and dCount counts the years started.
            int calcCount = 0;
            int month = 0;
            int mCount = -1;
            int dCount = -1;

            //在席人数
            double[] staffSum = new double[(int)YEARS * 12];
            //オフィス賃貸テナント数
            double[] tenantNumSum = new double[(int)YEARS * 12];

            //月別の電力・ガス・水道・下水量
            double[] electricity = new double[(int)YEARS * 12];
            double[] gas = new double[(int)YEARS * 12];
            double[] water = new double[(int)YEARS * 12];
            double[] sewage = new double[(int)YEARS * 12];

            //PV発電
            double[] pvPower = new double[(int)YEARS * 12];

            // On the first pass DTime is in 2001, not 1999. This sets dCount to 0, generates fresh
            // weather and resets the clock to 1999. After that, each rollover into 2000 adds a
            // year. When dCount equals YEARS, the results are written. For example, YEARS = 2
            // writes after the second rollover. 1999 has 8760 hours, so calcCount stays within the
            // weather arrays.
            while (true)
            {
                //年が変わったら天候を作り直して再計算
                if (DTime.Year != 1999)
                {
                    dCount++;
                    Console.WriteLine("Case " + caseNumber + ":" + dCount);

                    //運転終了
                    if (YEARS == dCount)
                    {
                        outputResult("DDCF_Tenant.csv", caseNumber, tenantNumSum);
                        outputResult("DDCF_Occupant.csv", caseNumber, staffSum);
                        outputResult("DDCF_PV.csv", caseNumber, pvPower);
                        outputResult("DDCF_Elec.csv", caseNumber, electricity);
                        outputResult("DDCF_Gas.csv", caseNumber, gas);
                        outputResult("DDCF_Water.csv", caseNumber, water);
                        outputResult("DDCF_Sewage.csv", caseNumber, sewage);
                        return;
                    }

                    SHASE_SimulationTest.MakeWeatherData(mtW.Next(), out temperature, out absoluteHumidity, out directNormalRadiation, out horizontalRadiation, out nightSkyRadiation);

                    DTime = new DateTime(1999, 1, 1, 0, 0, 0);
                    calcCount = 0;
                }

                //月が変わったのでテナントスケジュールの更新
                if (DTime.Month != month)
                {
                    month = DTime.Month;
                    mCount++;

                    staffSum[mCount] = 0;
                    tenantNumSum[mCount] = 0;

                    //テナントスケジュールを更新
                    for (int i = 0; i < tenantsStayNum.Length; i++)
                    {
                        // Slot changes follow the same rule as in the 24-hour test. Even slots get
                        // 595 and odd slots 504 as the second constructor argument, and each
                        // tenant gets its own generator seeded from mt.
                        if (tenantsStayNum[i] != schedule[i][mCount])
                        {
                            tenantsStayNum[i] = schedule[i][mCount];
                            if (schedule[i][mCount] == 0)
                            {
                                tenantLoads[i].Tenant = null;
                                continue;
                            }
                            OfficeTenant.CategoryOfIndustry cIndustry = (OfficeTenant.CategoryOfIndustry)(int)Math.Floor((mt.NextDouble() * 8));
                            OfficeTenant tenant;

                            if (i % 2 == 0)
                                tenant = new OfficeTenant(cIndustry, 595, OfficeWorker.DaysOfWeek.ALLWEEK, new MersenneTwister(mt.Next()));
                            else
                                tenant = new OfficeTenant(cIndustry, 504, OfficeWorker.DaysOfWeek.ALLWEEK, new MersenneTwister(mt.Next()));
                            tenantLoads[i].Tenant = tenant;
                        }

                        // Tenant and worker counts are taken once at the start of each month. They
                        // are not averaged over the month.
                        if (tenantLoads[i].Tenant != null)
                        {
                            tenantNumSum[mCount] += 1;
                            staffSum[mCount] += tenantLoads[i].Tenant.OfficeWorkerNumber;
                        }
                    }
                }

                //日射強度を取得
                sun.SetGlobalHorizontalRadiation(horizontalRadiation[calcCount], directNormalRadiation[calcCount]);
                sun.Update(DTime.AddMinutes(30));

                if (CALC_ENERGY)
                {
                    airConditioningSystemModel.UpdateOutdoorCondition(DTime, sun, temperature[calcCount], absoluteHumidity[calcCount], nightSkyRadiation[calcCount]);

                    //AHUの起動設定
                    SHASE_SimulationTest.ControlAHUSystem_NoMidSeason(buildingModel, ahuSystem);

                    //CO2制御
                    SHASE_SimulationTest.ApplyCO2Control(ahuSystem, tenantLoads);

                    // Controllers share indices with tenant loads, so a vacant slot's AHU is
                    // stopped after CO2 control has run. This requires at least 12 controllers.
                    for (int i = 0; i < tenantLoads.Length; ++i)
                        if (tenantLoads[i].Tenant == null)
                            ahuSystem.Controllers[i].Mode = AHUSystem.OperatingMode.STOP;

                    //熱源機器の起動設定
                    SHASE_SimulationTest.ControlHeatSourceSystem(hSys);

                    airConditioningSystemModel.Update();

                    double elcSum, gasSum, watSum;
                    double swgSum;

                    integrateEnergy(hSys, ahuSystem, ahSys, arSys, out elcSum, out gasSum, out watSum, out swgSum);
                    // Each step is one hour, so adding the hourly rates turns kW into kWh and the
                    // per-hour gas and water rates into monthly amounts.
                    electricity[mCount] += elcSum;
                    gas[mCount] += gasSum;
                    water[mCount] += watSum;
                    sewage[mCount] += swgSum;
                }

                if (CALC_FLUSH)
                {
                    // Flush water is handled once per day at hour 0. Daily schedules are refreshed
                    // first, and the total counts as both water supply and sewage.
                    if (DTime.Hour == 0)
                    {
                        double flushSum = 0;
                        for (int j = 0; j < tenantLoads.Length; j++)
                        {
                            tenantLoads[j].UpdateDailySchedule(DTime);
                            flushSum += tenantLoads[j].CalculateFlushWater();
                        }
                        water[mCount] += flushSum;
                        sewage[mCount] += flushSum;
                    }
                }

                // GetPower takes the hour's outdoor temperature and the current sun, and its
                // result is scaled by 0.001.
                if (CALC_PVPNL)
                    pvPower[mCount] += 0.001 * panel.GetPower(temperature[calcCount], 3, sun);

                DTime = DTime.AddHours(1);
                calcCount++;
            }
        }

        /// <summary>
        /// シミュレーションの毎時時刻において積算する
        /// </summary>
        private static void integrateEnergy(
            HeatSourceSystemModel hss, AHUSystem ahuSystem,
            AirHeatSourceModularChillersSystem ahSystem, DirectFiredAbsorptionChillerSystem arSystem,
            out double elcSum, out double gasSum, out double watSum, out double swgSum)
        {
            //電力計算
            ImmutableAirHeatSourceModularChillers ahs = ahSystem.AirHeatSourceModularChillers;
            //電力〔kW〕
            elcSum = ahs.ElectricConsumption * ahs.OperatingNumber * ahSystem.OperatingChillerNumber
                + ahSystem.ChilledWaterPump.GetElectricConsumption()
                + ahSystem.HotWaterPump.GetElectricConsumption();

            //AR電力計算
            ImmutableDirectFiredAbsorptionChiller ar = arSystem.DirectFiredAbsorptionChiller;
            //電力〔kW〕
            elcSum += ar.ElectricConsumption
                + arSystem.ChilledWaterPump.GetElectricConsumption()
                + arSystem.HotWaterPump.GetElectricConsumption()
                + arSystem.CoolingWaterPump.GetElectricConsumption()
                + arSystem.CoolingTower.ElectricConsumption;

            //ガス〔MJ/h〕
            gasSum = ar.FuelConsumption * 3600;

            //冷却塔消費水道水〔L/h〕
            watSum = arSystem.CoolingTower.WaterConsumption * 3.6;
            //冷却塔BD水〔L/h〕
            swgSum = arSystem.CoolingTower.BlowDownWater * 3.6;

            //二次ポンプの電力消費
            ImmutablePumpSystem chPump = hss.ChilledWaterPumpSystem;
            // elcSum adds the modular chillers (per-unit power × OperatingNumber ×
            // OperatingChillerNumber) with their pumps, the absorption chiller with its pumps and
            // cooling tower, both secondary pumps and all AHU fans. Gas is fuel consumption ×
            // 3600, so 0.01 gives 36. Tower water and blowdown are multiplied by 3.6, and AHU
            // water is added to the water total.
            ImmutablePumpSystem hwPump = hss.HotWaterPumpSystem;

            //電力は〔kW〕ベース
            elcSum += chPump.GetElectricConsumption() + hwPump.GetElectricConsumption();

            //AHUの電力消費
            for (int i = 0; i < ahuSystem.AHUs.Length; i++)
            {
                //電力は〔kW〕
                elcSum += ahuSystem.AHUs[i].SupplyAirFan.GetElectricConsumption()
                    + ahuSystem.AHUs[i].ReturnAirFan.GetElectricConsumption();

                //水道水は〔L/h〕
                watSum += ahuSystem.AHUs[i].WaterConsumption * 3.6;
            }
        }

        //結果ファイルへの出力
        private static void outputResult(string fileName, int caseNumber, double[] data)
        {
            // Appends one row: the case number, then every value. Any exception is swallowed and
            // the writer closed, and the append is retried until it completes. This lets parallel
            // cases share the result files.
            while (true)
            {
                StreamWriter sw = null;
                try
                {
                    sw = new StreamWriter(fileName, true);
                    sw.Write(caseNumber);
                    for (int i = 0; i < data.Length; i++)
                        sw.Write("," + data[i]);
                    sw.WriteLine();

                    return;
                }
                catch
                { }
                finally
                {
                    if (sw != null)
                        sw.Close();
                }
            }
        }
    }
}
