// Stand-in for the Kinect v2 sensor (namespace Windows.Kinect), a device that is not here: only the
// members that SocketServer and the source managers call. It plays back frames that the user
// recorded, from the folder named by KINECT_DATA (default: "kinect" in the working directory):
// color.raw (RGBA bytes, 1920x1080 a frame), depth.raw and infrared.raw (little-endian ushort,
// 512x424 a frame) and bodies.txt (one frame a line; the README gives its format).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Windows.Kinect
{
    public enum JointType
    {
        SpineBase, SpineMid, Neck, Head, ShoulderLeft, ElbowLeft, WristLeft, HandLeft, ShoulderRight, ElbowRight,
        WristRight, HandRight, HipLeft, KneeLeft, AnkleLeft, FootLeft, HipRight, KneeRight, AnkleRight, FootRight,
        SpineShoulder, HandTipLeft, ThumbLeft, HandTipRight, ThumbRight,
    }

    public enum TrackingState { NotTracked = 0, Inferred = 1, Tracked = 2 }

    public enum ColorImageFormat { Rgba }

    public struct CameraSpacePoint
    {
        public float X, Y, Z;
    }

    public struct Joint
    {
        public CameraSpacePoint Position;
        public TrackingState TrackingState;
    }

    public class Body
    {
        public bool IsTracked;
        public ulong TrackingId;
        public Dictionary<JointType, Joint> Joints = new Dictionary<JointType, Joint>();
    }

    public class KinectSensor
    {
        private static readonly KinectSensor sensor = new KinectSensor();

        public bool IsOpen;
        public readonly ColorFrameSource ColorFrameSource = new ColorFrameSource();
        public readonly DepthFrameSource DepthFrameSource = new DepthFrameSource();
        public readonly InfraredFrameSource InfraredFrameSource = new InfraredFrameSource();
        public readonly BodyFrameSource BodyFrameSource = new BodyFrameSource();

        public static KinectSensor GetDefault()
        {
            return sensor;
        }

        public void Open()
        {
            IsOpen = true;
        }
    }

    public class ColorFrameSource
    {
        public ColorFrameReader OpenReader() { return new ColorFrameReader(); }
    }

    public class DepthFrameSource
    {
        public ushort DepthMinReliableDistance { get { return 500; } }
        public ushort DepthMaxReliableDistance { get { return 4500; } }

        public DepthFrameReader OpenReader() { return new DepthFrameReader(); }
    }

    public class InfraredFrameSource
    {
        public InfraredFrameReader OpenReader() { return new InfraredFrameReader(); }
    }

    public class BodyFrameSource
    {
        public int BodyCount { get { return 6; } }

        public BodyFrameReader OpenReader() { return new BodyFrameReader(); }
    }

    public class ColorFrameReader : FrameReader<ColorFrame> { internal ColorFrameReader() : base("color.raw", 1920 * 1080 * 4) { } }
    public class DepthFrameReader : FrameReader<DepthFrame> { internal DepthFrameReader() : base("depth.raw", 512 * 424 * 2) { } }
    public class InfraredFrameReader : FrameReader<InfraredFrame> { internal InfraredFrameReader() : base("infrared.raw", 512 * 424 * 2) { } }
    public class BodyFrameReader : FrameReader<BodyFrame> { internal BodyFrameReader() : base("bodies.txt", 0) { } }

    /// <summary>
    /// Plays back one source's file: each AcquireLatestFrame gives the next frame, and the first
    /// again after the last; no frame while the sensor is closed or the file is missing. A size
    /// of 0 means a text file of one frame a line.
    /// </summary>
    public class FrameReader<T> where T : Frame, new()
    {
        private readonly string path;
        private readonly int size;
        private long next;

        internal FrameReader(string file, int size)
        {
            path = Path.Combine(Environment.GetEnvironmentVariable("KINECT_DATA") ?? "kinect", file);
            this.size = size;
        }

        public T AcquireLatestFrame()
        {
            if (!KinectSensor.GetDefault().IsOpen || !File.Exists(path)) return null;
            T frame = new T();
            if (size == 0)
            {
                string[] lines = File.ReadAllLines(path);
                if (lines.Length == 0) return null;
                frame.line = lines[next++ % lines.Length];
                return frame;
            }
            using (FileStream stream = File.OpenRead(path))
            {
                long count = stream.Length / size;
                if (count == 0) return null;
                stream.Position = next++ % count * size;
                frame.data = new BinaryReader(stream).ReadBytes(size);
            }
            return frame;
        }
    }

    public class Frame : IDisposable
    {
        internal byte[] data;
        internal string line;

        public void Dispose()
        {
        }
    }

    public class ColorFrame : Frame
    {
        public void CopyConvertedFrameDataToArray(byte[] array, ColorImageFormat format)
        {
            data.CopyTo(array, 0);
        }
    }

    public class DepthFrame : Frame
    {
        public void CopyFrameDataToArray(ushort[] array)
        {
            Buffer.BlockCopy(data, 0, array, 0, data.Length);
        }
    }

    public class InfraredFrame : DepthFrame
    {
    }

    public class BodyFrame : Frame
    {
        /// <summary>
        /// A line holds the tracked bodies, split by ";", each "trackingId:x,y,z,state|…" with the
        /// joints in JointType order; joints left out are NotTracked at 0,0,0, other slots untracked.
        /// </summary>
        public void GetAndRefreshBodyData(IList<Body> bodies)
        {
            string[] tracked = line.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < bodies.Count; i++)
            {
                Body body = bodies[i] = new Body();
                if (i >= tracked.Length) continue;
                string[] idJoints = tracked[i].Split(':');
                string[] joints = idJoints[1].Split('|');
                body.IsTracked = true;
                body.TrackingId = ulong.Parse(idJoints[0]);
                for (int j = 0; j < 25; j++)
                {
                    Joint joint = new Joint();
                    if (j < joints.Length)
                    {
                        float[] v = joints[j].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                        joint.Position = new CameraSpacePoint { X = v[0], Y = v[1], Z = v[2] };
                        joint.TrackingState = (TrackingState)v[3];
                    }
                    body.Joints[(JointType)j] = joint;
                }
            }
        }
    }
}
