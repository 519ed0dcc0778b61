namespace RobotControl.PkgHardware.HardwareState
{
    /// <summary>Interface that all hardware state structures implement.</summary>
    public interface IHardwareState
    {
        void Merge(IHardwareState other);
        bool IsEnabled();
        bool IsError();
        bool IsModuleDead();
        bool IsBusDead();
    }
}
