// Stand-in for LibreHardwareMonitor.Hardware, the sensor library of a device (not served here).
// Only the members PlatformControl calls. A Computer finds no hardware here, so every reader in
// PlatformControl sees no CPU, GPU or battery and reports nothing; no readings are made up.
namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Cpu,
        GpuNvidia,
        GpuAmd,
        GpuIntel,
        Battery
    }

    public enum SensorType
    {
        Voltage,
        Current,
        Clock,
        Temperature,
        Load,
        Power,
        Energy,
        SmallData
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IElement
    {
        void Accept(IVisitor visitor);
        void Traverse(IVisitor visitor);
    }

    public interface IComputer : IElement
    {
    }

    public interface IHardware : IElement
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    public interface ISensor : IElement
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        Identifier Identifier { get; }
    }

    public interface IParameter : IElement
    {
        string Name { get; }
        float Value { get; }
    }

    /// <summary>
    /// A sensor's path, e.g. /amdcpu/0/power/0.
    /// </summary>
    public sealed class Identifier
    {
        private readonly string _path;

        public Identifier(params string[] parts)
        {
            _path = "/" + string.Join("/", parts);
        }

        public override string ToString() => _path;
    }

    /// <summary>
    /// The machine: the hardware groups switched on by the Is*Enabled flags are looked for on
    /// Open. No device is reachable from here, so Hardware stays empty.
    /// </summary>
    public class Computer : IComputer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsBatteryEnabled { get; set; }

        public IList<IHardware> Hardware => _hardware;

        public void Open()
        {
        }

        public void Close()
        {
            _hardware.Clear();
        }

        public void Accept(IVisitor visitor)
        {
            if (visitor == null) throw new ArgumentNullException(nameof(visitor));
            visitor.VisitComputer(this);
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware hardware in _hardware)
                hardware.Accept(visitor);
        }
    }
}
