using BRITEZA.PlatformControl.Interface;

namespace ObdaVel.Models
{
    // Live data for the performance widget: the step title, the status text and the frame statistics.
    public class PublishSPWidgetData : IPublishSPWidget
    {
        /// <summary>
        /// Not initialized, so both stay null until they are set, despite being declared
        /// non-nullable.
        /// </summary>
        public string Step { get; set; }
        public string Status { get; set; }
        public double AvgFps { get; set; }
        public double Fps1PercentLow { get; set; }
        public double AvgFrameTimeMs { get; set; }
        public double P99FrameTimeMs { get; set; }
        public double P999FrameTimeMs { get; set; }
        public double PctFramesOver33_33ms { get; set; }
        public double PctFramesOver50ms { get; set; }
    }
}
