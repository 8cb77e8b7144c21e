using UnityEngine;
using Windows.Kinect;

/// <summary>
/// Reads the sensor's depth stream; GetData gives the latest 512×424 frame in millimetres, or null
/// before the first frame.
/// </summary>
public class DepthSourceManager : MonoBehaviour {

    private DepthFrameReader reader;
    private ushort[] data;

    public ushort[] GetData()
    {
        return data;
    }

    void Start()
    {
        KinectSensor sensor = KinectSensor.GetDefault();
        reader = sensor.DepthFrameSource.OpenReader();
        sensor.Open();
    }

    void Update()
    {
        DepthFrame frame = reader.AcquireLatestFrame();

        if (frame != null)
        {
            ushort[] frameData = data ?? new ushort[512 * 424];
            frame.CopyFrameDataToArray(frameData);
            frame.Dispose();
            data = frameData;
        }
    }
}
