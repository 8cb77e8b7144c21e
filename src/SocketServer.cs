/*
 * Streams Kinect data to a single TCP client, which picks the kind of data with one-character
 * commands. StartListening binds to the host's first IPv4 address on the port typed in the UI,
 * waits for a client, then hands the connection to a background thread that reads commands, echoes
 * each accepted digit and switches pollDataMode. On the main thread, FixedUpdate first notices the
 * connection, then for most modes starts a sending coroutine on a timer unless one is still
 * running. Text goes out zero-terminated; images go out as a length header, then raw JPEG bytes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Globalization;
using Windows.Kinect;

public class SocketServer : MonoBehaviour {

    /// <summary>
    /// lblIP shows the address GetIP picks, ipPort holds the port text that StartListening parses,
    /// and lblStatus receives ShowStatus messages.
    /// </summary>
    public UILabel lblIP;
    public UIInput ipPort;
    public UILabel lblStatus;

    /// <summary>
    /// Polled on the main thread for each outgoing message; a null result from any of them skips
    /// that send.
    /// </summary>
    public ColorSourceManager colorManager;
    public DepthSourceManager depthManager;
    public BodySourceManager bodyManager;
    public InfraredSourceManager infraredManager;

    /// <summary>
    /// Read from the sensor once in Start; SendDepth maps a reading d to brightness 1 - (d -
    /// minDepth) / mmDepthGap, so with a range of 500 to 4500 a reading of 1500 gives 1 - 1000/4000
    /// = 0.75.
    /// </summary>
    private ushort minDepth;
    private ushort maxDepth;
    private float mmDepthGap;

    /// <summary>
    /// Last received text, written by the receive thread after the zero padding is trimmed.
    /// </summary>
    private string strRec = string.Empty;

    /// <summary>
    /// Quality passed to every JPGEncoder the frame coroutines create.
    /// </summary>
    private float jpegQuality = 60;
    
    /// <summary>
    /// False while a sending coroutine runs, so a slow JPEG encode delays the next send instead of
    /// overlapping it; every early exit sets it back to true before yield break, or timed sending
    /// would stop for good.
    /// </summary>
    private bool doneSending = true;
    /// <summary>
    /// Held by a frame coroutine from its length header to its JPEG bytes, and by every string send.
    /// </summary>
    private readonly object sendLock = new object();
    private KinectSensor sensor;

    /// <summary>
    /// LisSocket only accepts; newSocket is the one accepted connection, used by both the receive
    /// thread and the send methods.
    /// </summary>
    private Thread LisThread;
    private Socket LisSocket;
    private Socket newSocket;
    private EndPoint point;
    /// <summary>
    /// Set on the main thread once newSocket reports Connected, cleared by the receive thread when
    /// the client closes or a socket error occurs; while false, FixedUpdate sends nothing.
    /// </summary>
    private bool hasConnected = false;
    /// <summary>
    /// Set by the receive thread when it stops on an error; FixedUpdate shows it on the main thread.
    /// </summary>
    private string listenStatus;

    /// <summary>
    /// Size of the color texture from colorManager; the 10-pixel stride in SendColorData gives
    /// exactly 192 by 108 samples only for these values.
    /// </summary>
    private int width = 1920;
    private int height = 1080;

    public enum PollDataMode
    {
        Skeleton = 0,
        ColorData = 1,
        Depth = 2,
        Infrared = 3,
        MotionTest = 4,
        VRTest = 5,
    }

    /// <summary>
    /// Written by the receive thread on each accepted command and read by FixedUpdate to choose
    /// what to send.
    /// </summary>
    public PollDataMode pollDataMode;

    // Use this for initialization
    void Start()
    {
        sensor = KinectSensor.GetDefault();

        lblIP.text = GetIP().ToString();

        // A port saved by an earlier StartListening call is restored into the input field.
        if (PlayerPrefs.HasKey("port"))
        {
            ipPort.value = PlayerPrefs.GetInt("port").ToString();
        }

        minDepth = sensor.DepthFrameSource.DepthMinReliableDistance;
        maxDepth = sensor.DepthFrameSource.DepthMaxReliableDistance;
        mmDepthGap = maxDepth - minDepth;
    }

    /// <summary>
    /// Saves the port, listens with a backlog of 50 and blocks in Accept until a client connects,
    /// so the caller waits until then; only that one connection is served, by the thread started
    /// afterwards.
    /// </summary>
    public void StartListening() {

        PlayerPrefs.SetInt("port", int.Parse(ipPort.value));

        ShowStatus("Start Listening");

        try
        {
            LisSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPAddress ip = GetIP();
            IPEndPoint ie = new IPEndPoint(ip, int.Parse(ipPort.value));
            LisSocket.Bind(ie);
            LisSocket.Listen(50);
            newSocket = LisSocket.Accept();
            LisThread = new Thread(Listen);
            LisThread.Start();
        }
        catch (System.Exception e)
        {
            ShowStatus(e.Message);
            if (LisSocket != null)
            {
                LisSocket.Close();
            }
            if (LisThread != null)
            {
                LisThread.Abort();
            }
        }

    }

    /// <summary>
    /// Runs on its own thread and reads up to 100 bytes per Receive; a zero-byte receive means the
    /// peer closed. Each read is taken as one whole message.
    /// </summary>
    void Listen()
    {
        while (true)
        {
            try
            {
                byte[] rece = new byte[100];
                if (newSocket.Receive(rece) == 0)
                {
                    // The client closed the connection: the socket is closed here too, and this
                    // thread stops.
                    newSocket.Close();
                    hasConnected = false;
                    break;
                }
                // The buffer is zero-filled past the received bytes, so trimming '\0' leaves only
                // the received text, without any zero terminator the client sent.
                strRec = Encoding.Default.GetString(rece).Trim('\0');
                Debug.Log("Received: [" + strRec + "]");

                // Only single-character messages are commands: digits 0 to 5 are echoed before the
                // mode changes, and anything else is ignored. The echo goes through SendString, so
                // it waits while a frame coroutine holds sendLock.
                if (strRec.Length == 1)
                {
                    switch (strRec)
                    {
                        case "0":
                            SendString("0");
                            pollDataMode = PollDataMode.Skeleton;
                            break;
                        case "1":
                            SendString("1");
                            pollDataMode = PollDataMode.ColorData;
                            break;
                        case "2":
                            SendString("2");
                            pollDataMode = PollDataMode.Depth;
                            break;
                        case "3":
                            SendString("3");
                            pollDataMode = PollDataMode.Infrared;
                            break;
                        case "4":
                            SendString("4");
                            pollDataMode = PollDataMode.MotionTest;
                            break;
                        case "5":
                            SendString("5");
                            pollDataMode = PollDataMode.VRTest;
                            break;
                    }
                }
            }
            catch (SocketException e)
            {
                hasConnected = false;
                Debug.Log(e.ToString());
                listenStatus = e.ToString();
                LisThread.Abort();
                break;
            }

        }
    }

    /// <summary>
    /// Returns the local host's first IPv4 address, or the first address of any family when none is
    /// IPv4; the same choice is shown in lblIP and bound by StartListening.
    /// </summary>
    IPAddress GetIP()
    {
        IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
        IPAddress ip = ipHostInfo.AddressList[0];
        foreach (IPAddress address in ipHostInfo.AddressList)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                ip = address;
                break;
            }
        }
        return ip;
    }

    /// <summary>
    /// Takes no lock itself; the frame coroutines call it only while they hold sendLock.
    /// </summary>
    void SendBytes(byte[] b)
    {
        newSocket.Send(b);
    }

    void SendString(string s) {
        
        // A zero byte ends each text message so the client can split the stream; the length
        // prefixes added by SendVR and SendBody count the characters before it.
        byte[] b = Encoding.Default.GetBytes(s + "\0");
        lock (sendLock)
        {
            newSocket.Send(b);
        }

    }
    
    /// <summary>
    /// Sets a UI label, so only main-thread code calls it.
    /// </summary>
    public void ShowStatus(string s) {

        lblStatus.text = "Status: " + s;

    }

    /// <summary>
    /// Hand x from the previous MotionTest tick; 0 means no previous sample, so the first tick of a
    /// raised hand only records a position.
    /// </summary>
    private float lastMotionX = 0;

    /// <summary>
    /// Seconds since the last timed send. All timed modes share it, and it resets only when a
    /// coroutine starts, so time spent while a send is running counts toward the next one.
    /// </summary>
    private float tmrCount = 0;

    void FixedUpdate() {
        // While not connected, each tick shows any error left by the receive thread and checks
        // whether Accept produced a connected socket; sending begins on the tick after that.
        if (!hasConnected) {

            if (listenStatus != null) {
                ShowStatus(listenStatus);
                listenStatus = null;
            }

            if (newSocket != null) {
                if (newSocket.Connected) {
                    hasConnected = true;
                    ShowStatus("Connected!");
                }
            }

            return;
        }
    
        switch (pollDataMode)
        {
            case PollDataMode.Skeleton:

                // Inside FixedUpdate, Time.deltaTime is the fixed step, so with a 0.02 s step a
                // skeleton send starts on the fifth tick (0.10 > 0.09).
                tmrCount += Time.deltaTime;

                if (tmrCount > 0.09f && doneSending)
                {
                    StartCoroutine(SendBody());
                    tmrCount = 0;
                }
                break;

            case PollDataMode.ColorData:

                tmrCount += Time.deltaTime;

                if (tmrCount > 0.12f && doneSending)
                {
                    StartCoroutine(SendColorData());
                    tmrCount = 0;
                }               
                break;

            case PollDataMode.Depth:

                tmrCount += Time.deltaTime;

                if (tmrCount > 0.12f && doneSending)
                {
                    StartCoroutine(SendDepth());
                    tmrCount = 0;
                }
                break;

            case PollDataMode.Infrared:

                tmrCount += Time.deltaTime;

                if (tmrCount > 0.12f && doneSending)
                {
                    StartCoroutine(SendInfrared());
                    tmrCount = 0;
                }
                break;

            case PollDataMode.MotionTest:
         
                // Sends on every tick, without the timer or doneSending, and uses only the first
                // tracked body.
                Body[] testBodies = bodyManager.GetData();

                if (testBodies == null)
                {
                    return;
                }

                foreach (Body body in testBodies)
                {
                    if (body == null)
                    {
                        continue;
                    }

                    if (body.IsTracked)
                    {
                        Windows.Kinect.Joint leftHand = body.Joints[JointType.HandLeft];
                        Windows.Kinect.Joint rightHand = body.Joints[JointType.HandRight];
                        Windows.Kinect.Joint spineBase = body.Joints[JointType.SpineBase];

                        Vector3 posLeftHand = new Vector3(leftHand.Position.X, leftHand.Position.Y, leftHand.Position.Z);
                        Vector3 posRightHand = new Vector3(rightHand.Position.X, rightHand.Position.Y, rightHand.Position.Z);
                        Vector3 posSpineBase = new Vector3(spineBase.Position.X, spineBase.Position.Y, spineBase.Position.Z);

                        Vector3 maxPos = posLeftHand.y > posRightHand.y ? posLeftHand : posRightHand;

                        Debug.Log(maxPos.y - posSpineBase.y);

                        // The higher hand counts as raised when it is nearer the sensor than the
                        // spine base and more than 0.3 m above it, since Kinect camera space is in
                        // metres.
                        if (maxPos.z < posSpineBase.z && maxPos.y - posSpineBase.y > 0.3f)
                        {
                            if (lastMotionX == 0)
                            {
                                lastMotionX = maxPos.x;
                            }
                            else
                            {                               
                                // Moving from x = 0.10 to 0.13 sends "0.03000"; unlike SendVR and
                                // SendBody, this message has no length prefix.
                                float deltaMotionX = maxPos.x - lastMotionX;                             
                                SendString(deltaMotionX.ToString("f5", CultureInfo.InvariantCulture));
                                lastMotionX = maxPos.x;                               
                            }
                        }
                        else
                        {
                            // Lowering the hand clears the previous sample, so the next gesture
                            // starts fresh.
                            lastMotionX = 0;
                        }

                        Debug.Log(posLeftHand.ToString("f2"));                            
                        break;
                    }                        
                }
                break;

            case PollDataMode.VRTest:

                tmrCount += Time.deltaTime;

                if (tmrCount > 0.07f && doneSending)
                {
                    StartCoroutine(SendVR());
                    tmrCount = 0;
                }
                break;

        }
    }

    private static Dictionary<string, int> dictBandwidth;

    /// <summary>
    /// Sends only the first tracked body's joints as x,y,z scaled by 10 with z negated, joined by
    /// '|' and prefixed with the text length and '!'; a joint at (0.5, 1.25, 2.5) becomes
    /// "5,12.5,-25". Nothing is sent when no body is tracked.
    /// </summary>
    public System.Collections.IEnumerator SendVR()
    {
        doneSending = false;

        string sendString = string.Empty;

        Body[] bodies = bodyManager.GetData();

        if (bodies == null)
        {
            doneSending = true;
            yield break;
        }

        foreach (Body body in bodies)
        {
            if (body == null)
            {
                continue;
            }

            if (body.IsTracked)
            {

                foreach (Windows.Kinect.Joint j in body.Joints.Values)
                {
                    sendString += (j.Position.X * 10).ToString(CultureInfo.InvariantCulture) + "," + (j.Position.Y * 10).ToString(CultureInfo.InvariantCulture) + "," + (j.Position.Z * -10).ToString(CultureInfo.InvariantCulture) + "|";
                }

                // Drops the trailing '|' left by the loop.
                sendString = sendString.Substring(0, sendString.Length - 1);

                if (sendString.Length > 0)
                {
                    SendString(sendString.Length.ToString() + "!" + sendString);
                }

                break;
            }
        }

        doneSending = true;
    }

    /// <summary>
    /// Sends every tracked body as "trackingId:joints+states", with '=' between bodies, joints as
    /// x,y,z scaled by 10 and one integer TrackingState per joint in the same order. The message is
    /// prefixed with its length and '!', or is "NoBody" when nothing is tracked.
    /// </summary>
    public System.Collections.IEnumerator SendBody()
    {
        doneSending = false;

        string sendString = string.Empty;

        Body[] bodies = bodyManager.GetData();

        if (bodies == null)
        {
            doneSending = true;
            yield break;
        }

        // Also serves as the flag, checked after the loop, that no tracked body was found.
        bool isFirst = true;

        foreach (Body body in bodies)
        {
            if (body == null)
            {
                continue;
            }

            if (body.IsTracked)
            {
                sendString += (isFirst ? string.Empty : "=") + body.TrackingId + ":";

                string states = string.Empty;

                foreach (Windows.Kinect.Joint j in body.Joints.Values)
                {                  
                    sendString += (j.Position.X * 10).ToString(CultureInfo.InvariantCulture) + "," + (j.Position.Y * 10).ToString(CultureInfo.InvariantCulture) + "," + (j.Position.Z * 10).ToString(CultureInfo.InvariantCulture) + "|";
                    states += ((int)j.TrackingState).ToString() + "|";
                }

                states = states.Substring(0, states.Length - 1);
                sendString = sendString.Substring(0, sendString.Length - 1) + "+" + states;

                isFirst = false;
            }
        }

        if (isFirst)
        {
            SendString("NoBody");
        }
        else
        {              
            SendString(sendString.Length.ToString() + "!" + sendString);
        }

        doneSending = true;
    }

    /// <summary>
    /// Takes every tenth pixel in both directions, so 1920 by 1080 becomes 192 by 108 = 20736
    /// pixels, then JPEG-encodes that over several frames and sends it.
    /// </summary>
    public System.Collections.IEnumerator SendColorData()
    {
        doneSending = false;

        Texture2D texColor = colorManager.GetColorTexture();

        if (texColor == null) {
            doneSending = true;
            yield break;
        }

        Color[] colors = texColor.GetPixels();
        Color[] newColors = new Color[20736]; //192*108

        int i = 0;

        for (int y = 0; y < height; y += 10) {
            for (int x = 0; x < width; x += 10) {
                // Sample i = 193 reads y = 10, x = 10, which is index 10*1920 + 10 = 19210.
                newColors[i] = colors[y*width + x];
                i++;
            }
        }

        Texture2D newTex = new Texture2D (192, 108, TextureFormat.RGB24, false);

        newTex.SetPixels (newColors);
        newTex.Apply (false);

        JPGEncoder jEncoder = new JPGEncoder(newTex, jpegQuality);

        // Yielding a plain value waits one frame, so encoding progress is checked once per frame.
        while (!jEncoder.isDone)
        {
            yield return 1;
        }

        // The downsized texture is only needed by the encoder, so it is destroyed before sending.
        Destroy(newTex);

        // The frame is sent in two parts: a length header "L<n>" with its zero terminator, then
        // the raw JPEG bytes one frame later; the send lock is held from one to the other, so the
        // receive thread's acknowledgement cannot come between them.
        Monitor.Enter(sendLock);
        SendString("L" + jEncoder.GetBytes().Length.ToString());
        yield return 1;
        SendBytes(jEncoder.GetBytes());
        Monitor.Exit(sendLock);

        doneSending = true;
    }

    /// <summary>
    /// Turns every other depth sample of the 512 by 424 frame into a grey pixel, giving 256 by 212
    /// = 54272, with nearer readings brighter. The result is sent as JPEG like the color frame.
    /// </summary>
    public System.Collections.IEnumerator SendDepth()
    {
        doneSending = false;

        ushort[] dataDepth = depthManager.GetData();

        if (dataDepth == null)
        {
            doneSending = true;
            yield break;
        }

        Color[] colors = new Color[54272]; // 256*212

        int i = 0;

        for (int y = 0; y < 424; y += 2)
        {
            for (int x = 0; x < 512; x += 2)
            {
                int index = y*512 + x;

                // Readings outside [minDepth, maxDepth), such as 0, become black. Because
                // mmDepthGap is a float, the integer difference is divided without truncation.
                float depthColor = (dataDepth[index] >= minDepth && dataDepth[index] < maxDepth) ?
                                   1f - (dataDepth[index] - minDepth) / mmDepthGap : 0;

                colors[i] = new Color(depthColor, depthColor, depthColor);
                i++;
            }
        }

        Texture2D newTex = new Texture2D(256, 212, TextureFormat.RGB24, false);

        newTex.SetPixels(colors);
        newTex.Apply(false);

        JPGEncoder jEncoder = new JPGEncoder(newTex, jpegQuality);

        while (!jEncoder.isDone)
        {
            yield return 1;
        }

        Destroy(newTex);

        // Same two-part send as SendColorData. Monitor is re-entrant, so SendString's own lock on
        // this thread does not block while this one is held.
        Monitor.Enter(sendLock);
        SendString("L" + jEncoder.GetBytes().Length.ToString());
        yield return 1;
        SendBytes(jEncoder.GetBytes());
        Monitor.Exit(sendLock);

        doneSending = true;        
    }

    /// <summary>
    /// Same 2:1 downsampling as SendDepth, but copies pixels from the infrared texture instead of
    /// computing them, then sends the JPEG the same way.
    /// </summary>
    public System.Collections.IEnumerator SendInfrared()
    {
        doneSending = false;

        Texture2D texInfrared = infraredManager.GetInfraredTexture();

        if (texInfrared == null)
        {
            doneSending = true;
            yield break;
        }

        Color[] colors = texInfrared.GetPixels();
        Color[] newColors = new Color[54272]; //256*212

        int i = 0;

        for (int y = 0; y < 424; y += 2)
        {
            for (int x = 0; x < 512; x += 2)
            {
                // Sample i = 257 reads y = 2, x = 2, which is index 2*512 + 2 = 1026.
                newColors[i] = colors[y * 512 + x];
                i++;
            }
        }

        Texture2D newTex = new Texture2D(256, 212, TextureFormat.RGB24, false);

        newTex.SetPixels(newColors);
        newTex.Apply(false);

        JPGEncoder jEncoder = new JPGEncoder(newTex, jpegQuality);

        while (!jEncoder.isDone)
        {
            yield return 1;
        }

        Destroy(newTex);

        Monitor.Enter(sendLock);
        SendString("L" + jEncoder.GetBytes().Length.ToString());
        yield return 1;
        SendBytes(jEncoder.GetBytes());
        Monitor.Exit(sendLock);

        doneSending = true;        
    }

}
