using Braverio.PosHost.Host;

namespace Braverio.PosHost.Tests;

public class EscPosRasterTests
{
    [Fact]
    public void Gray_image_becomes_one_raster_command()
    {
        // 10 pixels wide in rows of 12 bytes: the two bytes past the width are dark and must not
        // print, and the second byte of each row is padded with blank bits.
        const int white = 255;
        byte[] pixels =
        [
            0, white, white, white, white, white, white, white, white, 0, 0, 0,
            white, 160, white, white, white, white, white, white, 159, white, 0, 0,
        ];

        var command = EscPosRaster.FromGray(pixels, 10, 2, 12, 160);

        Assert.Equal(new byte[] { 0x1d, 0x76, 0x30, 0x00, 2, 0, 2, 0, 0x80, 0x40, 0x00, 0x80 }, command);
    }
}
