namespace UsbDriverTool
{
    public class DeviceRecord
    {
        public DeviceInformationSet.DeviceInfo Device;
    }
}
