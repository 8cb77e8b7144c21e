using UnityEngine;
using Windows.Kinect;

/// <summary>
/// Reads the sensor's body stream; GetData gives the bodies of the latest frame, or null before the
/// first frame.
/// </summary>
public class BodySourceManager : MonoBehaviour {

    private KinectSensor sensor;
    private BodyFrameReader reader;
    private Body[] data;

    public Body[] GetData()
    {
        return data;
    }

    void Start()
    {
        sensor = KinectSensor.GetDefault();
        reader = sensor.BodyFrameSource.OpenReader();
        sensor.Open();
    }

    void Update()
    {
        BodyFrame frame = reader.AcquireLatestFrame();

        if (frame != null)
        {
            Body[] bodies = data ?? new Body[sensor.BodyFrameSource.BodyCount];
            frame.GetAndRefreshBodyData(bodies);
            frame.Dispose();
            data = bodies;
        }
    }
}
