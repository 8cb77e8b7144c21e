using UnityEngine;
using Windows.Kinect;

/// <summary>
/// Reads the sensor's infrared stream; GetInfraredTexture gives the latest frame as a 512×424
/// texture with the intensity as grey, the frame's first row as row 0, or null before the first.
/// </summary>
public class InfraredSourceManager : MonoBehaviour {

    private InfraredFrameReader reader;
    private ushort[] data = new ushort[512 * 424];
    private byte[] rawData = new byte[512 * 424 * 4];
    private Texture2D texture;

    public Texture2D GetInfraredTexture()
    {
        return texture;
    }

    void Start()
    {
        KinectSensor sensor = KinectSensor.GetDefault();
        reader = sensor.InfraredFrameSource.OpenReader();
        sensor.Open();
    }

    void Update()
    {
        InfraredFrame frame = reader.AcquireLatestFrame();

        if (frame == null)
        {
            return;
        }

        frame.CopyFrameDataToArray(data);
        frame.Dispose();

        for (int i = 0; i < data.Length; i++)
        {
            // The high byte of the 16-bit intensity becomes the grey level.
            byte intensity = (byte)(data[i] >> 8);
            rawData[4 * i] = rawData[4 * i + 1] = rawData[4 * i + 2] = intensity;
            rawData[4 * i + 3] = 255;
        }

        if (texture == null)
        {
            texture = new Texture2D(512, 424, TextureFormat.RGBA32, false);
        }

        texture.LoadRawTextureData(rawData);
        texture.Apply();
    }
}
