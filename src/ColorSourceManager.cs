using UnityEngine;
using Windows.Kinect;

/// <summary>
/// Reads the sensor's colour stream; GetColorTexture gives the latest frame as a 1920×1080 texture,
/// the frame's first row as row 0, or null before the first frame.
/// </summary>
public class ColorSourceManager : MonoBehaviour {

    private ColorFrameReader reader;
    private byte[] data = new byte[1920 * 1080 * 4];
    private Texture2D texture;

    public Texture2D GetColorTexture()
    {
        return texture;
    }

    void Start()
    {
        KinectSensor sensor = KinectSensor.GetDefault();
        reader = sensor.ColorFrameSource.OpenReader();
        sensor.Open();
    }

    void Update()
    {
        ColorFrame frame = reader.AcquireLatestFrame();

        if (frame == null)
        {
            return;
        }

        frame.CopyConvertedFrameDataToArray(data, ColorImageFormat.Rgba);
        frame.Dispose();

        if (texture == null)
        {
            texture = new Texture2D(1920, 1080, TextureFormat.RGBA32, false);
        }

        texture.LoadRawTextureData(data);
        texture.Apply();
    }
}
