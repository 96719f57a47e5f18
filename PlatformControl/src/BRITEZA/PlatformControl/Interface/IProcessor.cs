namespace BRITEZA.PlatformControl.Interface
{
    /// <summary>
    /// Writes the processor's power limits, in watts.
    /// </summary>
    public interface IProcessor
    {
        void SetTDP(int stapm, int slow, int fast);
    }
}
