namespace Braverio.PosHost.Host;

// ESC/POS raster pictures: the receipt printer prints a bitmap sent as one GS v 0 command.
public static class EscPosRaster
{
    /// <summary>
    /// One GS v 0 command for a Gray8 image: a pixel darker than <paramref name="threshold"/> is a
    /// printed dot, the leftmost pixel of each byte its highest bit, and a row's last byte is
    /// padded with blank bits.
    /// </summary>
    public static byte[] FromGray(byte[] pixels, int width, int height, int stride, int threshold)
    {
        var rowBytes = (width + 7) / 8;
        // GS v 0, normal size, then the bytes per row and the rows, each low byte first.
        var command = new byte[8 + rowBytes * height];
        byte[] header = [0x1d, 0x76, 0x30, 0x00, (byte)rowBytes, (byte)(rowBytes >> 8), (byte)height, (byte)(height >> 8)];
        header.CopyTo(command, 0);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (pixels[y * stride + x] < threshold)
                    command[8 + y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
        return command;
    }
}
