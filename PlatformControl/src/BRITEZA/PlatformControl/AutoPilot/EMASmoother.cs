using System;

namespace BRITEZA.PlatformControl.AutoPilot
{
    /// <summary>
    /// 指数加权移动平均（EMA）平滑器
    /// </summary>
    public sealed class EMASmoother
    {
        private double? _ema; // 当前 EMA 值（延迟初始化）
        private readonly double _alpha;    // 平滑系数（越大响应越快，0–1）

        /// <summary>
        /// 构造一个 EMA 平滑器
        /// </summary>
        /// <param name="alpha">平滑系数（建议 0.1 ~ 0.4 平滑）</param>
        public EMASmoother(double alpha = 0.2)
        {
            // A lower bound above zero keeps the average from freezing at its first value.
            _alpha = Math.Clamp(alpha, 0.0001, 1.0); // 限制在 [0.0001, 1]
        }

        /// <summary>
        /// 输入采样值并更新 EMA
        /// </summary>
        public double Update(double val)
        {
            if (_ema == null)
            {
                // The first sample seeds the average, so Value must not be read before Update.
                _ema = val; // 首次采样直接赋值
            }
            else
            {
                // With alpha 0.2, a previous value of 10 and an input of 20 give 12.
                _ema = _alpha * val + (1 - _alpha) * _ema;
            }
            return _ema.Value;
        }

        /// <summary>
        /// 当前平滑结果（只读）
        /// </summary>
        public double Value => _ema!.Value;
    }
}
