// Stand-in for vJoyInterfaceWrap (the managed wrapper of the vJoy virtual-joystick driver), which no
// package registry here serves. The driver is not installed: vJoy is not enabled, every device is
// missing and nothing can be acquired or fed. Only the members the suite calls are here.
namespace vJoyInterfaceWrap
{
    public enum VjdStat { VJD_STAT_OWN, VJD_STAT_FREE, VJD_STAT_BUSY, VJD_STAT_MISS, VJD_STAT_UNKN }

    public enum HID_USAGES { }

    public class vJoy
    {
        public bool vJoyEnabled() => false;
        public string GetvJoyManufacturerString() => "";
        public string GetvJoyProductString() => "";

        public bool DriverMatch(ref uint DllVer, ref uint DrvVer)
        {
            DllVer = 0;
            DrvVer = 0;
            return false;
        }

        public VjdStat GetVJDStatus(uint rID) => VjdStat.VJD_STAT_MISS;
        public bool AcquireVJD(uint rID) => false;
        public bool ResetVJD(uint id) => false;
        public void RelinquishVJD(uint rID) { }
        public bool SetBtn(bool Value, uint rID, uint nBtn) => false;
        public bool SetAxis(int Value, uint rID, HID_USAGES Axis) => false;
        public int GetVJDButtonNumber(uint rID) => 0;
        public bool GetVJDAxisExist(uint rID, HID_USAGES Axis) => false;
        public bool GetVJDAxisMin(uint rID, HID_USAGES Axis, ref long Min) => false;
        public bool GetVJDAxisMax(uint rID, HID_USAGES Axis, ref long Max) => false;
    }
}
