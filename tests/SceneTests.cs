/*
 * Runs the whole scene against a real TCP client. Each test builds a Program on a free loopback
 * port and writes recorded sensor files into its own KINECT_DATA folder. It steps the scene by
 * hand and reads what arrives on the client. Text messages end with a NUL byte; image modes send
 * an "L" and a length, then that many JPEG bytes, which Frame decodes with System.Drawing. Tests
 * run one at a time because KINECT_DATA and the culture that Steps sets belong to the whole
 * process or thread, not to one test.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test runs the start's scene on a free port of 127.0.0.1, its sensor playing back files that
/// the test writes, with one TCP client connected; the client is closed with a reset.
/// </summary>
public class SceneTests : IDisposable
{
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    readonly int port;
    readonly Program scene;
    readonly Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

    public SceneTests()
    {
        // This must be set before new Program, because each FrameReader builds its file path from
        // KINECT_DATA in its constructor, which Start reaches through OpenReader.
        Environment.SetEnvironmentVariable("KINECT_DATA", dir);
        // Binding to port 0 lets the OS choose a free port; stopping the listener frees that port
        // for the scene.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        scene = new Program();
        scene.server.ipPort.value = port.ToString();
        Task listening = Task.Run(() => scene.server.StartListening());
        // Retries every 20 ms until the scene accepts, since its socket may not be listening yet;
        // the loop stops early if StartListening returns first.
        while (!client.Connected && !listening.IsCompleted)
        {
            try { client.Connect(IPAddress.Loopback, port); } catch (SocketException) { Thread.Sleep(20); }
        }
        // Task.Wait rethrows any exception from StartListening, wrapped in an AggregateException.
        listening.Wait();
        // A zero linger makes Close send a reset instead of a normal close; the 10 s timeout makes
        // a missing message fail the test rather than hang it.
        client.LingerState = new LingerOption(true, 0);
        client.ReceiveTimeout = 10000;
    }

    public void Dispose()
    {
        client.Close();
        Directory.Delete(dir, true);
    }

    string Status { get { return scene.server.lblStatus.text; } }

    void Steps(int n)
    {
        // The scene runs under a locale that writes decimals with a comma.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        for (int i = 0; i < n; i++) scene.Step();
    }

    byte[] Read(int n)
    {
        byte[] b = new byte[n];
        // Receive may return fewer bytes than asked for, so the offset moves on until n bytes have
        // arrived.
        for (int got = 0; got < n; got += client.Receive(b, got, n - got, SocketFlags.None)) { }
        return b;
    }

    string Message()
    {
        StringBuilder s = new StringBuilder();
        // Each byte is read as one character, and the ending NUL is dropped.
        for (char c; (c = (char)Read(1)[0]) != '\0'; ) s.Append(c);
        return s.ToString();
    }

    void Mode(string code)
    {
        client.Send(Encoding.ASCII.GetBytes(code));
        Assert.Equal(code, Message());
        Thread.Sleep(100);
    }

    void Write(string file, string text)
    {
        File.WriteAllText(Path.Combine(dir, file), text);
    }

    /// <summary>
    /// Writes sample(x, y) low byte first in `bytes` bytes. With 4 bytes, 0xff00 becomes 00 ff 00
    /// 00, which is green in RGBA; with 2 bytes, 600 becomes 58 02.
    /// </summary>
    void Write(string file, Func<int, int, int> sample, int width, int height, int bytes)
    {
        byte[] data = new byte[width * height * bytes];
        for (int i = 0; i < width * height; i++)
        {
            int v = sample(i % width, i / width);
            for (int b = 0; b < bytes; b++) data[i * bytes + b] = (byte)(v >> (8 * b));
        }
        File.WriteAllBytes(Path.Combine(dir, file), data);
    }

    Bitmap Frame(string code, int width, int height)
    {
        Mode(code);
        Steps(10);
        string header = Message();
        Assert.StartsWith("L", header);
        // The header "L<n>" gives the length of the JPEG bytes that follow it.
        Bitmap image = new Bitmap(new MemoryStream(Read(int.Parse(header.Substring(1)))));
        Assert.Equal(new Size(width, height), image.Size);
        return image;
    }

    static void Near(int expected, int actual)
    {
        // The ±24 margin absorbs JPEG loss.
        Assert.InRange(actual, expected - 24, expected + 24);
    }

    [Fact]
    public void StartUpShowsTheIpAndPutsBackTheSavedPort()
    {
        // A second scene in the same process is expected to show the loopback address and to bring
        // back the port the fixture listened on.
        Program next = new Program();
        Assert.Equal("127.0.0.1", next.server.lblIP.text);
        Assert.Equal(port.ToString(), next.server.ipPort.value);
    }

    [Fact]
    public void ListeningShowsStartListeningThenConnected()
    {
        Assert.Equal("Status: Start Listening", Status);
        scene.Step();
        Assert.Equal("Status: Connected!", Status);
    }

    [Fact]
    public void APortInUseShowsTheError()
    {
        // The fixture's scene already holds this port, so binding is expected to fail and the
        // status to say so.
        Program other = new Program();
        other.server.ipPort.value = port.ToString();
        other.server.StartListening();
        Assert.Contains("in use", other.server.lblStatus.text);
    }

    [Fact]
    public void ModeCodesAreEchoedAndOthersIgnored()
    {
        foreach (SocketServer.PollDataMode mode in Enum.GetValues(typeof(SocketServer.PollDataMode)))
        {
            Mode(((int)mode).ToString());
            Assert.Equal(mode, scene.server.pollDataMode);
        }
        // "9" and "ab" must send nothing, so the next message can only be the echo of the valid
        // "0", which selects Skeleton.
        foreach (string ignored in new[] { "9", "ab", "0" })
        {
            client.Send(Encoding.ASCII.GetBytes(ignored));
            Thread.Sleep(200);
        }
        Assert.Equal("0", Message());
        Assert.Equal(SocketServer.PollDataMode.Skeleton, scene.server.pollDataMode);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AResetOrAPlainCloseEndsTheReceiveThread(bool reset)
    {
        // The private receive thread is read by reflection so the test can wait for it to end.
        Thread receive = (Thread)typeof(SocketServer).GetField("LisThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scene.server);
        if (reset) client.Close(); else client.Shutdown(SocketShutdown.Send);
        Assert.True(receive.Join(5000));
        scene.Step();
        // A reset shows its error; after a plain close the scene does not take itself for connected.
        Assert.Contains(reset ? "Connection reset" : "Start Listening", Status);
    }

    /// <summary>
    /// Builds count joints separated by "|". For example, Joints("2", "0", 25) gives "2" followed
    /// by 24 "|0".
    /// </summary>
    static string Joints(string first, string rest, int count)
    {
        return first + string.Concat(Enumerable.Repeat("|" + rest, count - 1));
    }

    [Fact]
    public void SkeletonSendsNoBodyThenEveryTrackedBody()
    {
        // A file holding one empty line plays a frame with no bodies.
        Write("bodies.txt", "\n");
        Steps(10);
        Assert.Equal("NoBody", Message());

        Write("bodies.txt", "7:0.5,1.5,-0.25,2|1,2,3,1;9:2,0,0.5,2\n");
        Steps(10);
        // Positions are scaled by 10 (0.5 → 5, -0.25 → -2.5) and written with dots under de-DE.
        // Positions and states are split by "+", bodies by "=", and the whole is prefixed with its
        // length and "!".
        string body = "7:" + Joints("5,15,-2.5|10,20,30", "0,0,0", 24) + "+" + Joints("2|1", "0", 24)
                    + "=9:" + Joints("20,0,5", "0,0,0", 25) + "+" + Joints("2", "0", 25);
        string message;
        // Skips any NoBody messages still queued from frames played before the file was rewritten.
        while ((message = Message()) == "NoBody") { }
        Assert.Equal(body.Length + "!" + body, message);
    }

    [Fact]
    public void MotionSendsTheRaisedHandsChangeInX()
    {
        Mode("4");
        // Spine base at z 2; the right hand nearer the sensor and 0.5 m up, then lowered, then up again.
        Func<string, string> frame = hand => "1:0,0,2,2" + string.Concat(Enumerable.Repeat("|0,0,0,2", 10)) + "|" + hand;
        // The 12th joint is HandRight. Its x goes 0.1, 0.35, 0.25, then down at y 0.1, then 0.5
        // and 0.75. The expected deltas are 0.25, -0.10 and 0.25, so no delta is sent across the
        // lowered frame or on the first raised frame after it.
        Write("bodies.txt", string.Join("\n", new[] { "0.1,0.5,1,2", "0.35,0.5,1,2", "0.25,0.5,1,2", "0.5,0.1,1,2", "0.5,0.5,1,2", "0.75,0.5,1,2" }.Select(frame)));
        Steps(7);
        Assert.Equal("0.25000", Message());
        Assert.Equal("-0.10000", Message());
        Assert.Equal("0.25000", Message());
    }

    [Fact]
    public void VrSendsTheFirstTrackedBodyWithZNegated()
    {
        Mode("5");
        Write("bodies.txt", "3:0.25,1.5,2,2;4:1,1,1,2");
        Steps(6);
        // Body 3 only: (0.25, 1.5, 2) becomes (2.5, 15, -20), and body 4 is not sent.
        string joints = Joints("2.5,15,-20", "0,0,0", 25);
        Assert.Equal(joints.Length + "!" + joints, Message());
    }

    [Fact]
    public void ColourSendsTheFrameAsA192By108Jpeg()
    {
        // Top left red, top right green, bottom left blue, bottom right white; the frame's first row
        // is the texture's row 0, which the JPEG has at the bottom.
        Write("color.raw", (x, y) => y < 540 ? (x < 960 ? 0xff : 0xff00) : (x < 960 ? 0xff0000 : 0xffffff), 1920, 1080, 4);
        Bitmap image = Frame("1", 192, 108);
        Assert.Equal(new[] { 255, 0, 0 }, Rgb(image.GetPixel(40, 80)));
        Assert.Equal(new[] { 0, 255, 0 }, Rgb(image.GetPixel(150, 80)));
        Assert.Equal(new[] { 0, 0, 255 }, Rgb(image.GetPixel(40, 25)));
        Assert.Equal(new[] { 255, 255, 255 }, Rgb(image.GetPixel(150, 25)));

        // A mode code that comes between a frame's header and its bytes is echoed after the bytes.
        while (client.Available == 0) scene.Step();
        client.Send(Encoding.ASCII.GetBytes("2"));
        Thread.Sleep(200);
        scene.Step();
        // This frame is decoded only to consume it.
        new Bitmap(new MemoryStream(Read(int.Parse(Message().Substring(1)))));
        Assert.Equal("2", Message());
    }

    static int[] Rgb(Color c)
    {
        // Snaps channels below 40 to 0 and above 215 to 255, so JPEG noise does not break exact
        // matches.
        return new[] { c.R, c.G, c.B }.Select(v => v < 40 ? 0 : v > 215 ? 255 : v).ToArray();
    }

    [Fact]
    public void DepthIsBrightNearAndBlackOutsideTheReliableRange()
    {
        // Bands of 128 columns: 600 mm, 3500 mm, no reading, beyond the 4500 mm limit.
        Write("depth.raw", (x, y) => new[] { 600, 3500, 0, 5000 }[x / 128], 512, 424, 2);
        Bitmap image = Frame("2", 256, 212);
        // The expected levels fit 255 × (4500 − d) / 4000. For 600 mm that gives 248; for 3500 mm
        // it gives 63. Column 32 of the half-size image samples source column 64, which lies in
        // band 0.
        Near(248, image.GetPixel(32, 100).R);
        Near(63, image.GetPixel(96, 100).R);
        Near(0, image.GetPixel(160, 100).R);
        Near(0, image.GetPixel(224, 100).R);
    }

    [Fact]
    public void InfraredIsBrightWhereTheFrameIsBright()
    {
        Write("infrared.raw", (x, y) => x < 256 ? 65535 : 8192, 512, 424, 2);
        Bitmap image = Frame("3", 256, 212);
        // The grey level is the high byte: 65535 gives 255 and 8192 gives 32.
        Near(255, image.GetPixel(60, 100).G);
        Near(32, image.GetPixel(200, 100).G);
    }
}
