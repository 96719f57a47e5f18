using System;
using System.Collections.Generic;
using System.Linq;

namespace BRITEZA.PlatformControl.AutoPilot
{
    /// <summary>
    /// 省电估算（β）：同一段 FPS 稳定窗口，AutoPilot 体制 vs 固定高 TDP 体制的 APU 功耗差
    /// 当前口径：
    /// • 固定体制选“接近 Normal(30W) 的最高水平”作为 TDP^fixed（取较高分位）
    /// • 若该分位附近样本过少 → 回退到该水平的“平均功耗”
    /// • ΔP_apu = max(0, P_fixed − P_auto)（AutoPilot 只能省，不可能更耗）
    /// • 可选用“总放电 EMA − 系统底噪”映射到系统口径（本类不读系统总功耗，不做系统级单位换算）
    /// • 瓦时累加只走 ΔP_apu（常规定义：省Wh=∑ΔP_apu·Δt/3600）
    /// </summary>
    public class AutoPilotSavings
    {
        // ======= 可配置参数 =======
        public TimeSpan Window { get; set; } = TimeSpan.FromSeconds(120);
        public int FpsTarget { get; set; } = 60;     // 判“60±1”
        public double SystemOffsetW { get; set; } = 6.0;    // 系统静态底噪（W），默认6 W
        // =================================================

        // 窗口样本：时间、TDP(请求)、APU功耗(W)、FPS
        private readonly List<(DateTime t, double tdpW, double apuW, int fps)> _buf =
            new List<(DateTime, double, double, int)>();

        private DateTime _last = DateTime.MinValue;

        // —— 诊断 EMA（仅 Lite 口径）——
        private double _whSaved = 0;
        private double _emaLiveApuW = 0;
        private double _emaBattTotalW = 0;
        private bool _emaInited = false;

        /// <summary>Lite：口径是否为估算（恒 true）</summary>
        public bool IsEstimated => true;

        /// <summary>最近一次选择的 TDP^fixed（W）</summary>
        public double? LastFixedTdpW { get; private set; }

        /// <summary>最近一次固定体制的“功耗参考”（W）</summary>
        public double? LastFixedPowerW { get; private set; }

        /// <summary>最近一次的总放电 EMA（W，可空）</summary>
        public double? LastTotalDischargeW => _emaInited ? (double?)_emaBattTotalW : null;

        /// <summary>清空窗口与累积结果。</summary>
        public void Reset()
        {
            _buf.Clear();
            _whSaved = 0;
            _last = DateTime.MinValue;
            _emaInited = false;
            _emaLiveApuW = 0;
            _emaBattTotalW = 0;
            LastFixedTdpW = null;
            LastFixedPowerW = null;
        }

        /// <summary>
        /// 每秒喂一条记录并更新节省量（Lite 估算：APU 口径）。
        /// </summary>
        /// <param name="tdpW">本秒 TDP（请求值，W）</param>
        /// <param name="apuPowerW">本秒 APU 功耗（W）</param>
        /// <param name="fps">本秒 FPS（整数）</param>
        /// <param name="battDischargeW">本秒“总放电（W）”。为空则用 APU+系统偏置仅做诊断。</param>
        public void Update(double tdpW, double apuPowerW, int fps, double? battDischargeW)
        {
            var now = DateTime.UtcNow;
            // The first call only records a timestamp, because no interval exists yet to integrate
            // over.
            if (_last == DateTime.MinValue)
            {
                _last = now;
                // 第一拍仅用于确定起始时间戳；不做积分
                return;
            }

            var dt = (now - _last).TotalSeconds;
            // A zero or backwards clock step is skipped rather than integrated as negative or zero
            // time.
            if (dt <= 0)
            {
                _last = now;
                return;
            }
            _last = now;

            // -------- 诊断 EMA（Lite 口径）--------
            if (!_emaInited)
            {
                _emaInited = true;
                _emaLiveApuW = apuPowerW;
                // Both averages are seeded with the first value, so early readings are not pulled
                // toward zero.
                _emaBattTotalW = battDischargeW ?? (apuPowerW + SystemOffsetW);
            }
            else
            {
                _emaLiveApuW = Ema(apuPowerW, _emaLiveApuW, 0.2);
                // Without a battery reading, the fallback uses the smoothed APU power plus the
                // offset, not the raw sample.
                var bm = (battDischargeW ?? (_emaLiveApuW + SystemOffsetW));
                _emaBattTotalW = Ema(bm, _emaBattTotalW, 0.2);
            }

            // -------- 进入窗口 --------
            _buf.Add((now, tdpW, apuPowerW, fps));

            // 维护窗口长度
            var cutoff = now - Window;
            // Samples are appended in time order, so only the front of the list can fall outside
            // the window.
            while (_buf.Count > 0 && _buf[0].t < cutoff)
            {
                _buf.RemoveAt(0);
            }

            // 仅统计稳定态（fps ≥ 目标−1）
            var stable = _buf.Where(s => s.fps >= (FpsTarget - 1)).ToList();
            // At one sample per second, 20 stable samples means about 20 s of coverage; below
            // that, nothing is integrated.
            if (stable.Count < 20)
            {
                // 不满足覆盖门槛时跳过积分（“20s = 20样本”门槛）
                return;
            }

            // 1) 稳定样本的 TDP 升序，取 P90 作为 TDP^fixed
            var tdpSorted = stable.Select(s => s.tdpW).OrderBy(x => x).ToArray();
            // P90 index, truncated toward zero: with 20 stable samples, 0.9 × 19 = 17.1 gives
            // index 17, the fourth-highest TDP.
            var idx = (int)Math.Clamp(0.9 * (tdpSorted.Length - 1), 0, tdpSorted.Length - 1);
            double tFixed = tdpSorted[idx];

            // 2) 在该水平附近收集 APU 功耗样本
            var near = stable
                .Where(s => Math.Abs(s.tdpW - tFixed) <= 1.0)
                .Select(s => s.apuW)
                .ToArray();

            double P_fixed;
            // The mean is used only when at least 8 samples sit within ±1 W of the chosen TDP;
            // otherwise the whole stable set is averaged.
            if (near.Length >= 8)
            {
                // 用均值作为该水平的 APU 功耗
                P_fixed = near.Average();
            }
            else
            {
                // 样本不足：回退用窗口内稳定样本的平均功耗
                P_fixed = stable.Average(s => s.apuW);
            }

            // 3) 估算量：ΔP_apu
            var P_auto = _emaLiveApuW; // APU口径
            // Clamped at zero, so a window where AutoPilot draws more never subtracts from the
            // saved total.
            var dP_apu = Math.Max(0, P_fixed - P_auto);

            // 4) 累加 Wh（常规：每秒节能瓦时 = ΔP·Δt/3600）
            _whSaved += dP_apu * dt / 3600.0;

            // 5) 诊断缓存
            LastFixedTdpW = tFixed;
            // Only updated once the 20-sample threshold passes, so these can stay null for the
            // first seconds.
            LastFixedPowerW = P_fixed;
        }

        /// <summary>当前累积节省电量（Wh）</summary>
        public double GetWhSaved() => _whSaved;

        /// <summary>
        /// 诊断：分钟=节省Wh÷平滑总放电(W)×60。
        /// 无 EMA 时返回 null（页面可显示为 “—”）。
        /// </summary>
        public double? GetMinutesGained()
        {
            if (!_emaInited) return null;
            var denom = _emaBattTotalW;
            // A near-zero discharge would inflate minutes; for example, 0.5 Wh ÷ 15 W × 60 gives 2
            // minutes.
            if (denom <= 0.5) return null;
            return _whSaved / denom * 60.0;
        }

        private static double Ema(double x, double prev, double alpha) => alpha * x + (1 - alpha) * prev;
    }
}
