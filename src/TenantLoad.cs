/*
 * Supplies an office tenant's heat and moisture gains to thermal zones, and also tracks room CO2
 * and flush water. Each gain getter calls updateStatus, which recomputes per-square-metre loads
 * only when the zone's multi-room clock has moved. That recomputation refreshes the daily schedule
 * and the tenant status, then picks seasonal per-worker rates. The getters scale these cached
 * per-area loads by the zone's own floor area, so zones share the tenant load in proportion to
 * their area. UpdateCO2State is independent of the getters: it advances a one-zone CO2 balance and
 * derives a clamped outdoor-air setpoint. A null Tenant yields zero gains, zero flush water and a
 * CO2 level of 0.
 */
using System;
using System.Linq;
using Popolo;
using Popolo.BuildingOccupant;
using Popolo.ThermalLoad;

namespace DDCF
{
    /// <summary>
    /// テナント室内の発熱量を計算する機能
    /// </summary>
    public class TenantLoad : IHeatGain
    {
        /// <summary>テナント(ワーカー数、室面積の情報を持たせる)</summary>
        public OfficeTenant Tenant { get; set; }
        /// <summary>照明負荷 [W/人]</summary>
        private const double LIGHTING_LOAD = 12;
        /// <summary>プラグ負荷 [W/人]</summary>
        private const double PLUG_LOAD = 120;
        /// <summary>単位洗浄におけるトイレ使用時のフラッシュ水量 [L/人・分]</summary>
        private const double U_FLUSH = 0.8;
        /// <summary>単位洗浄におけるシンクの流量（洗面器に張るのに必要な水量）[L/min]</summary>
        private const double C_FLUSH = 3.8;
        /// <summary>屋外の汚染されていないCO2濃度 [ppm]</summary>
        private const double OA_CO2LEVEL = 400;
        /// <summary>現在の室内CO2濃度 [ppm]</summary>
        public double CO2Level { get; private set; } = OA_CO2LEVEL;
        /// <summary>CO2濃度に基づいて定められた外気量制御用設定値</summary>
        public double OAVolumeSetpoint { get; private set; }


        /// <summary>
        /// Timestamp of the last load computation. Its default value makes the first real
        /// simulation time trigger an update.
        /// </summary>
        private DateTime cTime;
        /// <summary>日スケジュールを更新した日付</summary>
        private DateTime scheduleDate;
        /// <summary>
        /// Convective, radiative and latent loads are cached per square metre of tenant floor area.
        /// They are in W/m2, W/m2 and kg/(s·m2).
        /// </summary>
        private double scLoad;
        private double srLoad;
        private double lLoad;

        /// <summary>
        /// テナント室内の発熱量を計算する機能を生成する
        /// </summary>
        /// <param name="tenant">テナント<see cref="Tenant"/></param>
        public TenantLoad(OfficeTenant tenant)
        {
            this.Tenant = tenant;
        }
        /// <summary>
        /// 洗浄に要する水量を計算する。
        /// </summary>
        /// <returns>テナントの在室時間に基づく洗浄に必要な水量</returns>
        public double CalculateFlushWater()
        {
            if (Tenant == null) return 0;
            double maleStayTime = 0.0;
            double femaleStayTime = 0.0;
            foreach (ImmutableOfficeWorker w in this.Tenant.OfficeWorkers)
            {
                if (w.IsMale) maleStayTime += w.CalculateStayInOfficeMinutes();
                else femaleStayTime += w.CalculateStayInOfficeMinutes();
            }
            // Stay minutes are converted to hours. For example, 600 female minutes give
            // 10·0.55·3.8 = 20.9, which is then scaled by 0.001 to 0.0209.
            return 0.001 * (femaleStayTime / 60 * 0.55 * C_FLUSH
                       + maleStayTime / 60 * (0.35 * 1.5));
        }
        public void UpdateDailySchedule(DateTime dTime)
        {
            // The tenant schedule is refreshed only on the first call of a new date.
            if (dTime.Date != this.scheduleDate && Tenant != null) this.Tenant.UpdateDailySchedule(dTime);
            this.scheduleDate = dTime.Date;
        }

        public void UpdateCO2State(double oaFlowRate)
        {
            if (Tenant == null)
            {
                // With no tenant, the CO2 level is set to 0 rather than to the outdoor level.
                CO2Level = 0;
                return;
            }
            // Room volume is taken as floor area times 2.7.
            var vol = Tenant.FloorArea * 2.7;
            //外気量が指定されていない場合の既定値
            if (oaFlowRate == 0) oaFlowRate = vol * 0.05 / 3600;
            // This is the exponent of the air-change decay over one step. The default flow gives
            // 0.05 air changes an hour, so ex = -0.05.
            var ex = -oaFlowRate / vol * 3600; //外気量は[m3/sec]入力
            // The exponent assumes a 3600-second step, so CO2 relaxes toward 400 plus
            // co2Gen/oaFlowRate·1e6 ppm by the factor exp(ex). For the setpoint, any level below
            // 1000 with no occupants gives a negative numerator over −2.16e6, which clamps to 0.
            double co2Gen = 0.2 * Tenant.StayWorkerNumber / 3600;
            //同時滞在人数を室内人数として扱っているため、二酸化炭素濃度推定の誤差になる可能性がある.
            CO2Level = OA_CO2LEVEL + (CO2Level - OA_CO2LEVEL) * Math.Exp(ex) + co2Gen / oaFlowRate * 1e6 * (1 - Math.Exp(ex)); //体積比を[ppm]に換算
            //外気量設定値は0～1の範囲に制限する
            OAVolumeSetpoint = Math.Min(1, Math.Max(0, (vol * (1000 - CO2Level) - co2Gen * 3600) / -2.16e6));
        }

        private void updateStatus(ImmutableZone zone)
        {
            if (Tenant == null)
            {
                lLoad = scLoad = srLoad = 0;
                return;
            }

            // The three getters run in the same time step, so this check makes only the first of
            // them recompute the loads.
            if (zone.MultiRoom.CurrentDateTime != this.cTime)
            {
                UpdateDailySchedule(zone.MultiRoom.CurrentDateTime);
                this.cTime = zone.MultiRoom.CurrentDateTime;
                Tenant.UpdateStatus(this.cTime);
                // December to March counts as winter and June to September as summer. April, May,
                // October and November use the intermediate rates.
                if (this.cTime.Month == 12 || 3 >= this.cTime.Month) //冬期
                {
                    //内部発熱 [W]（対流4割、放射6割）
                    scLoad = 218.0 * 0.4 * Tenant.StayWorkerNumber;
                    srLoad = 218.0 * 0.6 * Tenant.StayWorkerNumber;
                    //滞在者の潜熱発熱による水分発生
                    lLoad = 1.008e-5 * Tenant.StayWorkerNumber; //[kg/s]
                }
                else if (6 <= this.cTime.Month && 9 >= this.cTime.Month) //夏期
                {
                    //内部発熱 [W]（対流4割、放射6割）
                    scLoad = 196.3 * 0.4 * Tenant.StayWorkerNumber;
                    srLoad = 196.3 * 0.6 * Tenant.StayWorkerNumber;
                    //滞在者の潜熱発熱による水分発生
                    lLoad = 1.628e-5 * Tenant.StayWorkerNumber; //[kg/s]
                }
                else
                {
                    //内部発熱 [W]（対流4割、放射6割）
                    scLoad = 211.2 * 0.4 * Tenant.StayWorkerNumber;
                    srLoad = 211.2 * 0.6 * Tenant.StayWorkerNumber;
                    //滞在者の潜熱発熱による水分発生
                    lLoad = 1.032e-5 * Tenant.StayWorkerNumber; //[kg/s]
                }

                // Division by tenant floor area turns totals into per-area values, which the
                // getters multiply back by zone area.
                scLoad /= Tenant.FloorArea;
                srLoad /= Tenant.FloorArea;
                lLoad /= Tenant.FloorArea;

                // Lighting is added only while workers are present. It uses the same 40/60
                // convective and radiative split as the occupants.
                if (Tenant.StayWorkerNumber > 0)
                {
                    scLoad += LIGHTING_LOAD * 0.4;      // 照明発熱 [W/m2]
                    srLoad += LIGHTING_LOAD * 0.6;      // 照明発熱 [W/m2]
                }
            }
        }

        /// <summary>
        /// ある時刻[Zone.DateTime]に、ある区画に対しての対流熱取得量[J/s]を返す。
        /// </summary>
        public double GetConvectiveHeatGain(ImmutableZone zone)
        {
            // For example, in winter with 10 workers on 100 m2, scLoad = 218·0.4·10/100 + 4.8 =
            // 13.52 W/m2, so a 50 m2 zone gets 676 W.
            updateStatus(zone);
            return scLoad * zone.FloorArea; // 単位はW
        }

        /// <summary>
        /// ある時刻[Zone.DateTime]に、ある区画に対しての放射熱取得量[J/s]を返す。
        /// </summary>
        public double GetRadiativeHeatGain(ImmutableZone zone)
        {
            updateStatus(zone);
            return srLoad * zone.FloorArea; // 単位はW
        }
        /// <summary>
        /// ある時刻[Zone.DateTime]に、ある区画に対しての水分取得量[kg/s]を返す。単位はkg/s
        /// </summary>
        public double GetWaterGain(ImmutableZone zone)
        {
            updateStatus(zone);
            return lLoad * zone.FloorArea;
        }
    }
}
