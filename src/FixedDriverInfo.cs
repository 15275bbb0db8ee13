namespace UsbDriverTool
{
    public class FixedDriverInfo
    {
        public string ManufacturerName;
    }
}
