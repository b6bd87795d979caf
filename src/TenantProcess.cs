/*
 * Simulates which tenant occupies a rented unit in each month up to a horizon, returning an array
 * holding a tenant number counted from 1, or 0 for a vacant month. MakeProcess first plays out the
 * current contract, or an opening vacancy, then repeats 24-month contracts until the horizon is
 * passed. Each contract draws an exit month from leavingMonth, and each early exit draws a vacancy
 * length from searchingMonth. Both draws use one seeded generator, so the same seed and call order
 * give the same arrays.
 */
using System;
using Popolo.Numerics;

namespace DDCF
{
    public class TenantProcess
    {
        private const uint ANNOUNCEMENT_MONTH = 6; // 解約予告期間（月）
        private const uint CONTRACT_TERM = 24;     // 契約期間（月）

        /// <summary>
        /// Shared by every MakeProcess call on this instance, so a second call continues the random
        /// stream rather than restarting it.
        /// </summary>
        private MersenneTwister mRnd;

        public int SearchingMonth_Average { get; set; } = 3;  // 家賃滞納後・転居までの期間（荒れ家の平均値）
        public int SearchingMonth_Deviation { get; set; } = 4; // 家賃滞納後・転居までの期間（荒れ家の分散）

        public double TermLeavingProbability { get; set; } = 0.25;  // 契約更新後に転出する確率（幾何級数）

        public TenantProcess(uint seed)
        {
            this.mRnd = new MersenneTwister(seed);
        }

        // ======================================================   
        // 月ごとのテナント利用をモデル化する 
        // ======================================================

        public int[] MakeProcess(uint month, int currentContract)
        {
            // The number grows only on an early exit; a tenant who stays the full term keeps the
            // same number into the next contract.
            int tenant = 1;           // テナントID
            uint currentMonth = 0;    // 現在の月数
            int[] tenantID = new int[month]; // 月ごとのテナントID（0は空室）

            // currentContract counts the months already elapsed in the present contract; a
            // negative value starts with an empty unit.
            if (currentContract >= 0)
            {
                // 現 契 約
                int leftMonth = (int)(CONTRACT_TERM - currentContract);
                if (leftMonth <= ANNOUNCEMENT_MONTH)
                {
                    for (int i = 0; i < leftMonth; i++)
                    {
                        // Months past the horizon are counted but not stored, so a tenancy that
                        // overruns the end is cut off.
                        if (currentMonth < month)
                        {
                            tenantID[currentMonth] = tenant;
                        }
                        currentMonth++;
                    }
                }
                else
                {
                    // The result is leftMonth for staying to the end, or a notice month from 1 to
                    // leftMonth - 6; for example, leftMonth 10 and a draw of 2 give 8 occupied
                    // months.
                    int leaving = leavingMonth(mRnd, leftMonth, ANNOUNCEMENT_MONTH, TermLeavingProbability);

                    if (leaving == leftMonth)
                    {
                        for (int i = 0; i < leftMonth; i++)
                        {
                            if (currentMonth < month)
                            {
                                tenantID[currentMonth] = tenant;
                            }
                            currentMonth++;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < leaving + ANNOUNCEMENT_MONTH; i++)
                        {
                            if (currentMonth < month)
                            {
                                tenantID[currentMonth] = tenant;
                            }
                            currentMonth++;
                        }

                        // 次 入 居
                        int tenantSearch = Math.Max((int)ANNOUNCEMENT_MONTH, searchingMonth(mRnd, SearchingMonth_Average, SearchingMonth_Deviation));
                        // The search overlaps the six-month notice, so only the excess is vacant:
                        // a draw of 9 gives 3 empty months, and a draw of 6 or less gives none.
                        for (int i = 0; i < tenantSearch - ANNOUNCEMENT_MONTH; i++)
                        {
                            if (currentMonth < month)
                            {
                                tenantID[currentMonth] = 0;
                            }

                            currentMonth++;
                        }

                        tenant++;
                    }

                }
            }
            else
            {
                // 次 入 居
                int tenantSearch = Math.Max((int)ANNOUNCEMENT_MONTH, searchingMonth(mRnd, SearchingMonth_Average, SearchingMonth_Deviation));
                // With no outgoing tenant there is no overlap, so the whole search length, at
                // least six months, is vacant.
                for (int i = 0; i < tenantSearch; i++)
                {
                    if (currentMonth < month)
                    {
                        tenantID[currentMonth] = 0;
                    }
                    currentMonth++;
                }
            }

            // 次 以 降 の 契 約
            while (currentMonth <= month)
            {
                int leaving = leavingMonth(mRnd, (int)CONTRACT_TERM, ANNOUNCEMENT_MONTH, TermLeavingProbability);
                if (leaving == CONTRACT_TERM)
                {
                    for (int i = 0; i < CONTRACT_TERM; i++)
                    {
                        if (currentMonth < month)
                        {
                            tenantID[currentMonth] = tenant;
                        }
                        currentMonth++;
                    }
                }
                else
                {
                    for (int i = 0; i < leaving + ANNOUNCEMENT_MONTH; i++)
                    {
                        if (currentMonth < month)
                        {
                            tenantID[currentMonth] = tenant;
                        }
                        currentMonth++;
                    }
                    // Once the tenancy runs past the horizon, no vacancy is drawn and the loop
                    // ends.
                    if (month < currentMonth)
                    {
                        break;
                    }
                    else
                    {
                        int tenantSearch = Math.Max((int)ANNOUNCEMENT_MONTH, searchingMonth(mRnd, SearchingMonth_Average, SearchingMonth_Deviation));
                        for (int i = 0; i < tenantSearch - ANNOUNCEMENT_MONTH; i++)
                        {
                            if (currentMonth < month)
                            {
                                tenantID[currentMonth] = 0;
                            }
                            currentMonth++;
                        }
                        tenant++;
                    }
                }
            }

            return tenantID;
        }


        // 荒れ家の空き家期間（平均値average・分散deviationの負の二項分布に従うようにする）
        static private int searchingMonth(MersenneTwister random, double average, double deviation)
        {
            // The parameter named deviation is used as the variance and must exceed average. With
            // the defaults 3 and 4, p = 0.25 and lambda = 9.
            double p = 1.0 - (average / deviation);
            double lambda = (average * average) / (deviation - average);

            // q starts as the probability of zero months, about 0.075 for the defaults.
            double q = Math.Pow(1 - p, lambda);

            double value = random.NextDouble();

            double inc = q;
            int i;
            // This is inverse-CDF sampling. Each step scales the probability of i months by
            // (lambda+i)/(i+1)*p to get the probability of i+1 months, and returns the first count
            // whose running total reaches the draw.
            for (i = 0; q < value; i++)
            {
                inc *= (lambda + i) / (i + 1) * p;
                q += inc;
            }
            return i;
        }

        // 確率termLeavingProbabilityの幾何級数とする
        static private int leavingMonth(MersenneTwister random, int contractTerm, uint announcementMonth, double termLeavingProbability)
        {
            // Slot i is a notice month with probability termLeavingProbability^(i+1).
            double[] probability = new double[contractTerm - announcementMonth];
            double p = probability[0] = termLeavingProbability;
            for (int i = 1; i < probability.Length; i++)
            {
                probability[i] = probability[i - 1] * termLeavingProbability;
                p += probability[i];
            }
            // The remainder is the chance of a full-term stay; with 0.25 and 18 slots the slots
            // sum to about 1/3, leaving about 2/3.
            p = Math.Max(0.0, 1.0 - p);

            double value = random.NextDouble();
            if (value < p)
            {
                return contractTerm;
            }
            else
            {
                // Slot i maps to notice month contractTerm - announcementMonth - i. For a 24-month
                // term, slot 0 gives 18, meaning 24 occupied months and then a new tenant. With
                // 0.25, a draw of 0.8 lands in slot 0.
                for (int i = 0; i < probability.Length; i++)
                {
                    p += probability[i];
                    if (value < p)
                    {
                        return (int)(contractTerm - announcementMonth - i);
                    }
                }
                throw new Exception();
            }
        }
    }
}
