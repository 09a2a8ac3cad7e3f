/*
 * Builds USB descriptors as raw little-endian byte arrays: a device descriptor, CDC and HID
 * configuration descriptor sets, UTF-16 string descriptors and the language-ID list.
 */
namespace Bastion.Simulation.Usb;

public static class UsbDescriptors
{
    /// <summary>
    /// Multi-byte fields are split low byte first, so vendor 0x1234 becomes 0x34, 0x12; the final 1
    /// declares a single configuration.
    /// </summary>
    public static byte[] Device(int vendor, int product, int deviceClass = 0, int maxPacket0 = 64, int manufacturer = 1, int productString = 2, int serial = 3, int usbVersion = 0x0200, int release = 0x0100)
        => new byte[] { 18, 1, (byte)usbVersion, (byte)(usbVersion >> 8), (byte)deviceClass, 0, 0, (byte)maxPacket0, (byte)vendor, (byte)(vendor >> 8), (byte)product, (byte)(product >> 8),
            (byte)release, (byte)(release >> 8), (byte)manufacturer, (byte)productString, (byte)serial, 1 };
    public static byte[] CdcConfiguration(int notifyIn = 0x82, int bulkOut = 1, int bulkIn = 0x81, int packet = 64)
    {
        var b=new System.Collections.Generic.List<byte>{9,2,0,0,2,1,0,0x80,50,8,11,0,2,2,2,1,0,9,4,0,0,1,2,2,1,0,5,36,0,16,1,5,36,1,0,1,4,36,2,2,5,36,6,0,1,
            7,5,(byte)notifyIn,3,8,0,16,9,4,1,0,2,10,0,0,0,7,5,(byte)bulkOut,2,(byte)packet,(byte)(packet>>8),0,7,5,(byte)bulkIn,2,(byte)packet,(byte)(packet>>8),0};
        // The total length is patched into bytes 2 and 3 only after the whole list exists, because
        // it covers every appended descriptor.
        b[2]=(byte)b.Count;b[3]=(byte)(b.Count>>8);return b.ToArray();
    }
    public static byte[] HidConfiguration(int endpoint = 0x81, int packet = 8, int interval = 10)
    {
        // The same total-length patch applies here.
        var b=new System.Collections.Generic.List<byte>{9,2,0,0,1,1,0,0xa0,50,9,4,0,0,1,3,1,1,0,9,33,0x11,1,0,1,34,63,0,7,5,(byte)endpoint,3,(byte)packet,
        (byte)(packet>>8),(byte)interval};b[2]=(byte)b.Count;b[3]=(byte)(b.Count>>8);return b.ToArray();
    }
    public static byte[] String(string text)
    {
        // b[0] is one byte, so the text must fit in 253 encoded bytes.
        var bytes=System.Text.Encoding.Unicode.GetBytes(text);var b=new byte[2+bytes.Length];b[0]=(byte)b.Length;b[1]=3;
        System.Array.Copy(bytes,0,b,2,bytes.Length);return b;
    }
    /// <summary>
    /// String index 0 lists language ID 0x0409, low byte first.
    /// </summary>
    public static byte[] LanguageIds() => new byte[]{4,3,9,4};
}
