/*
 * Produces a random series that grows by multiplication, and it models the trend in log terms.
 * Each NextValue call multiplies the current value by exp(Trend/12 + Deviation·sqrt(1/12)·z),
 * where z is a standard normal draw. Before that, Trend is re-estimated from the last step's log
 * ratio and blended in by Smoothing. Normal draws come in pairs from getNormalRandomNumber, so
 * every second call uses the cached second draw instead of consuming the generator. The seeded
 * Random makes the series repeat exactly for the same seed and parameters.
 */
using System;

namespace DDCF
{
    /// <summary>
    /// 乱流拡散係数を時系列変動させるのに使用する、LDTD法（ログ差分による方法）に基づく時系列発生モデル
    /// </summary>
    public class LogarithmicDiscreteTimeDiffustionModel
    {
        #region declarations
        /// <summary>RSME基準の偏差</summary>
        public double Deviation { get; private set; }

        /// <summary>現在の時系列値</summary>
        private double currentValue = 1.0;

        /// <summary>スムージング係数（過去の変化との混合比）、0~1、1で直前の変化比のみに依存し、0でそれまでの傾向を維持する</summary>
        public double Smoothing { get; private set; }
        /// <summary>ループ一周当たりの変化（対数を取った値）の平均値（対数変換してある）</summary>
        public double Trend { get; private set; }

        private System.Random rnd;
        /// <summary>
        /// Second normal draw of the last pair, valid only while hasStock is true.
        /// </summary>
        private double nRandom;
        private double lastValue;

        /// <summary>一度に生成した2つの正規乱数のうち、2つ目を保持しているか否か</summary>
        private bool hasStock = false;
        #endregion
        /// <summary>
        /// 標準正規分布に従う乱数値の生成。Box-Muller法による。乱数はnrnd1, nrnd2の順に格納される。
        /// </summary>
        private static void getNormalRandomNumber(Random rnd, out double nrnd1, out double nrnd2)
        {
            double r, s, t;
            r = rnd.NextDouble() * 2.0 - 1.0;
            s = rnd.NextDouble() * 2.0 - 1.0;
            t = r * r + s * s;

            // Rejection keeps (r, s) inside the unit disk, where the polar transform below yields
            // two independent standard normals.
            while (t > 1.0)
            {
                r = rnd.NextDouble() * 2.0 - 1.0;
                s = rnd.NextDouble() * 2.0 - 1.0;
                t = r * r + s * s;
            }

            double w = Math.Sqrt(-2.0 * Math.Log(t) / t);
            nrnd1 = w * r;
            nrnd2 = w * s;
        }

        /// <summary>
        /// 時系列モデルを生成する
        /// </summary>
        public LogarithmicDiscreteTimeDiffustionModel(int seed, double trend, double deviation, double smoothing, double initialValue)
        {
            this.rnd = new Random(seed);
            this.Trend = trend;
            this.Deviation = deviation;
            this.Smoothing = smoothing;
            // With both values equal, the first NextValue sees a log ratio of 0, so Trend starts
            // by shrinking to (1 - Smoothing)·Trend.
            this.currentValue = this.lastValue = initialValue;
        }

        public double NextValue()
        {
            // Skips the ratio when lastValue is 0, which avoids dividing by zero.
            if (this.lastValue != 0)
            {
                // The trend is updated from the log ratio of the last step, scaled from one twelfth
                // to a whole loop, before the new draw. Smoothing 1 keeps only that ratio, and 0
                // leaves the trend unchanged.
                this.Trend = Smoothing * Math.Log(this.currentValue / this.lastValue) * 12.0 + (1 - Smoothing) * Trend;
            }
            double nrnd;
            if (this.hasStock)
            {
                nrnd = this.nRandom;
                this.hasStock = false;
            }
            else
            {
                // Uses the first draw now and stores the second for the next call.
                getNormalRandomNumber(rnd, out nrnd, out this.nRandom);
                this.hasStock = true;
            }
            // Saves the pre-step value so that the next call's trend update sees this step's
            // ratio. For example, with Trend 0.12 and Deviation 0, each step multiplies by
            // exp(0.01) ≈ 1.01005.
            this.lastValue = currentValue;
            //ログ差分＝各パラメータの偏差の和（ETS状態空間モデルによる）
            currentValue = currentValue * Math.Exp(Trend * 1.0 / 12.0 + Deviation * Math.Sqrt(1.0 / 12.0) * nrnd);
            return currentValue;
        }
    }
}
