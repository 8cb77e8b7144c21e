// Replaces the engine-side JPGEncoder script, which is not in the repository and no registry
// serves: encodes a texture as JPEG through System.Drawing (Mono's, over libgdiplus).
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

public class JPGEncoder
{
    public bool isDone;
    private readonly byte[] bytes;

    public JPGEncoder(UnityEngine.Texture2D texture, float quality)
    {
        UnityEngine.Color[] pixels = texture.GetPixels();
        using (Bitmap image = new Bitmap(texture.width, texture.height, PixelFormat.Format24bppRgb))
        using (MemoryStream stream = new MemoryStream())
        {
            for (int y = 0; y < texture.height; y++)
            {
                for (int x = 0; x < texture.width; x++)
                {
                    UnityEngine.Color c = pixels[y * texture.width + x];
                    // Row 0 of the texture is the image's bottom line.
                    image.SetPixel(x, texture.height - 1 - y, Color.FromArgb((int)(c.r * 255), (int)(c.g * 255), (int)(c.b * 255)));
                }
            }
            EncoderParameters parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
            image.Save(stream, ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid), parameters);
            bytes = stream.ToArray();
        }
        isDone = true;
    }

    public byte[] GetBytes()
    {
        return bytes;
    }
}
