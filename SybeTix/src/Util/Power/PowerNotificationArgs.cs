namespace SybeTix.Util.Power
{
    /// <summary>One suspend/resume notification: its PBT_* code.</summary>
    public sealed class PowerNotificationArgs : EventArgs
    {
        public PowerBroadcastType Type { get; }

        public PowerNotificationArgs(PowerBroadcastType type) => Type = type;
    }
}
